using System;
using System.Collections.Generic;

namespace PrinoVex.Web.Common
{
    /// <summary>
    /// Abstract Base Class for Storage / Provider Operation
    /// this shall work as service loaction for all providers listed here 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class BaseProvider<T> : IProvider<T>, IProviderAuthenticator where T:ProviderItem
    {
        /// <summary>
        /// Unqiue ID as Instance ID when Provider is loaded
        /// </summary>
        public long InstanceID { get; private set; }

        /// <summary>
        /// User Authenticator
        /// </summary>
        public IAuthenticator Authenticator { get; private set; }

        /// <summary>
        /// User Context Information
        /// </summary>
        public ProviderUserContext ProviderUserContext { get; private set; }

        /// <summary>
        /// Email ID of Connected user
        /// </summary>
        public string UserEmailID { get; private set; }

        /// <summary>
        /// Default constructor for STG provider loading logic
        /// </summary>
        public BaseProvider()
        {
            // The instance ID is the first four bytes of a new GUID read as an unsigned 32-bit
            // value, so it always fits in a long and is never negative, though two instances may
            // share an ID.
            InstanceID = BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0);
        }

        /// <summary>
        /// Sets Authenticator to be used for user login token processing and maintenance
        /// </summary>
        /// <param name="Authenticator"></param>
        /// <returns>IProvider</returns>
        public virtual IProvider<T> SetAuthenticator(IAuthenticator Authenticator)
        {
            // The authenticator must not be null, because its UserEmailID is read right away and
            // cached for the provider.
            this.Authenticator = Authenticator;
            // UserEmailID is copied once here, so a later change on the authenticator does not
            // show in this property until SetAuthenticator is called again.
            this.UserEmailID = this.Authenticator.UserEmailID;
            return this;
        }

        /// <summary>
        /// Sets OUtsource / RemoteUser Context useful in Multistorage / Parallel transaction / Server Load Balancing and provider side logic
        /// </summary>
        /// <param name="ProviderUserContext"></param>
        /// <returns></returns>
        public virtual IProvider<T> SetProviderUserContext(ProviderUserContext ProviderUserContext)
        {
            // Returning this lets the setters be chained before Initialize.
            this.ProviderUserContext = ProviderUserContext;
            return this;
        }

        /// <summary>
        /// Method for Provider Initialization with token fetching from autnhenticator
        /// </summary>
        /// <returns></returns>
        public virtual IProvider<T> Initialize()
        {
            // SetAuthenticator must be called first, or this line throws on a null authenticator.
            Authenticator.Authenticate();
            return this;
        }

        /// <summary>
        /// Abstract Method for Read Single Item
        /// </summary>
        /// <param name="ProviderSelect"></param>
        /// <returns></returns>
        public abstract T Read(ProviderSelect ProviderSelect);

        /// <summary>
        /// Abstract Method to Read Multiple Items
        /// </summary>
        /// <param name="ProviderQuery"></param>
        /// <returns></returns>
        public abstract IPageIterator<T> Read(ProviderQuery ProviderQuery);

        /// <summary>
        /// Abstract Method to Write Single Item
        /// </summary>
        /// <param name="Item"></param>
        /// <returns></returns>
        public abstract T Write(T Item);

        /// <summary>
        /// Abstract Method to write multipel item
        /// </summary>
        /// <param name="Items"></param>
        /// <returns></returns>
        public abstract Dictionary<string, T> Write(List<T> Items);

        /// <summary>
        /// Abstract Method to Read Single Folder
        /// </summary>
        /// <param name="ProviderSelect"></param>
        /// <returns></returns>
        public abstract FolderItem ReadFolder(ProviderSelect ProviderSelect);

        /// <summary>
        /// Abstract Method to Read Multiple Folders
        /// </summary>
        /// <param name="ProviderQuery"></param>
        /// <returns></returns>
        public abstract IPageIterator<FolderItem> ReadFolder(ProviderQuery ProviderQuery);

        /// <summary>
        /// Abstract Method to Write Single Folder
        /// </summary>
        /// <param name="Item"></param>
        /// <returns></returns>
        public abstract FolderItem WriteFolder(FolderItem Item);

        /// <summary>
        /// Method to Validate Connected user as authorized user / proxy owner 
        /// </summary>
        /// <param name="Item"></param>
        /// <returns></returns>
        public  bool ValidateWriteItem(T Item)
        {
            // The comparison is exact and case-sensitive, so addresses that differ only in letter
            // case are rejected as a wrong destination account.
            if (Authenticator.UserEmailID != Item.UserEmailID)
                throw new ProviderException("Object is not intended for target user", new Error(ErrorCode.InvalidDestinationAccount, new Exception(" Invalid Destination Account " +Item.UserEmailID)));

            // This method either returns true or throws; it never returns false.
            return true;
        }

        /// <summary>
        /// Method to Refresh Token for provider at track
        /// </summary>
        /// <returns></returns>
        public virtual bool RefreshToken()
        {
                // With no authenticator set, the provider reports that the refresh failed instead
                // of throwing.
                if (Authenticator != null)
                    return Authenticator.RefreshToken();
            return false;
        }

        /// <summary>
        /// Closes Provider connections
        /// </summary>
        /// <returns></returns>
        public virtual bool Close()
        {
            // The base provider holds no connections of its own, so closing always succeeds here.
            return true;
        }
    }
}
