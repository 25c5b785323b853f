/*
 * DocumentItem extends ProviderItem to describe a file, with web links, chunk upload and download
 * URLs, MIME type, data bytes and attachment, shared-drive and new-version flags. ChunkData
 * records one chunk's start and end offsets, index, bytes and end-of-file flag, with the chunk and
 * file sizes fixed at construction.
 */
namespace PrinoVex.Web.Common
{
    public class DocumentItem : ProviderItem
    {
        public string WebContentLink;
        public string WebViewLink;
        public string ChunkUploadURL;
        public string ChunkDownloadURL;
        public string MimeType;
        public byte[] FileData;
        public bool IsEOF;
        public bool IsAttachment;
        public bool IsSharedDriveItem;
        public bool IsNewVersion;

        public DocumentItem(string UserEmailID, object Item) : base(UserEmailID, Item)
        {
            
        }
    }

    public class ChunkData
    {
        public long StartOffset;
        public long EndOffset;
        public bool IsEOF;
        public byte[] FileData;
        public int ChunkIndex;

        /// <summary>
        /// Set only in the constructor, so both sizes stay fixed for the life of one ChunkData.
        /// </summary>
        public readonly long ChuckSize;
        public readonly long FileSize;
        
        public ChunkData(long ChuckSize, long FileSize)
        {
            this.ChuckSize = ChuckSize;
            this.FileSize = FileSize;
        }
    }
}
