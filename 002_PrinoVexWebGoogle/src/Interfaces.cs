using PrinoVex.Web.Common;
using System.Collections.Generic;

namespace PrinoVex.Web.Google
{
    /// <summary>
    /// The calls UserProvider adds beyond IProvider.
    /// </summary>
    public interface IUserProvider<T> : IProvider<T> where T : ProviderItem
    {
        bool IsAdminUser(UserItem UserItem);
        UserMetaData GetUserMetaData(UserItem UserItem);
    }

    public interface ICalendarProvider<T> : IProvider<T> where T : ProviderItem
    {
    }

    /// <summary>
    /// The calls ContactProvider adds beyond IProvider.
    /// </summary>
    public interface IContactProvider<T> : IProvider<T> where T : ProviderItem
    {
        void PrepareContactsRequest();
    }

    /// <summary>
    /// The calls DocumentProvider adds beyond IProvider.
    /// </summary>
    public interface IDocumentProvider<T> : IProvider<T> where T : ProviderItem
    {
        byte[] ReadSamllFileData(string DocumentID, string MimeType);
        bool ReadChunk(DocumentItem DocumentItem, ref ChunkData ChunkData);
        bool WriteChunk(DocumentItem DocumentItem, ref ChunkData ChunkData);
        List<FolderItem> GetDriveList();
    }
}
