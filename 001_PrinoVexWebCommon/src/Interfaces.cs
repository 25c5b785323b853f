using System;
using System.Collections.Generic;
using Google.Apis.Http;

namespace PrinoVex.Web.Common
{
    /// <summary>
    /// What a provider offers its caller; BaseProvider implements it.
    /// </summary>
    public interface IProvider<T> where T : ProviderItem
    {
        IProvider<T> SetAuthenticator(IAuthenticator Authenticator);
        IProvider<T> SetProviderUserContext(ProviderUserContext ProviderUserContext);
        IProvider<T> Initialize();
        T Read(ProviderSelect ProviderSelect);
        IPageIterator<T> Read(ProviderQuery ProviderQuery);
        T Write(T Item);
        Dictionary<string, T> Write(List<T> Items);
        FolderItem ReadFolder(ProviderSelect ProviderSelect);
        IPageIterator<FolderItem> ReadFolder(ProviderQuery ProviderQuery);
        FolderItem WriteFolder(FolderItem Item);
        bool Close();
    }

    /// <summary>
    /// Walks a result page by page; Initialize comes first.
    /// </summary>
    public interface IPageIterator<T>
    {
        List<T> GetPageData();
        bool HasNextPage();
        bool Initialize(ProviderQuery ProviderQuery);
    }

    /// <summary>
    /// Anything that can renew its sign-in token; GoogleHelper looks for it on providers and
    /// iterators.
    /// </summary>
    public interface IProviderAuthenticator
    {
        bool RefreshToken();
    }

    /// <summary>
    /// Signs a user in and holds the credential and token that the providers use.
    /// </summary>
    public interface IAuthenticator
    {
        string UserEmailID { get; }
        string Token { get; }
        AuthenticationConfig AuthenticationConfig { get; }
        IConfigurableHttpClientInitializer Credential { get; }
        IAuthenticator Initialize(AuthenticationConfig AuthenticationConfig);
        bool Authenticate();
        bool RefreshToken();
    }

    public interface IEventBus
    {
        void Publish<T>(string EventName, T EventPayload, string Origin = null);
        void Subscribe<T>(Action<EventMessage<T>> EventHandler);
        void Unsubscribe<T>(Action<EventMessage<T>> EventHandler);
    }
}
