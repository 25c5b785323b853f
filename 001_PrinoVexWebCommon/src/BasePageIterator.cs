using System.Collections.Generic;

namespace PrinoVex.Web.Common
{
    /// <summary>
    /// Base Class for Page Iterator
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class BasePageIterator<T> : IPageIterator<T>, IProviderAuthenticator
    {
        /// <summary>
        /// User Authenticator
        /// </summary>
        public IAuthenticator Authenticator { get; protected set; }

        /// <summary>
        /// Email ID of Connected user
        /// </summary>
        public string UserEmailID { get; protected set; }

        /// <summary>
        /// Abstract Method for Getting Data of Page
        /// </summary>
        /// <returns>Page Data as List<T></returns>
        public abstract List<T> GetPageData();

        /// <summary>
        /// Method to Check if Nextpage exist after current page or not
        /// </summary>
        /// <returns>True if next page exists</returns>
        public abstract bool HasNextPage();

        /// <summary>
        /// Method to iniztialize the Page Iterator with ProviderQuery
        /// </summary>
        /// <param name="ProviderQuery"></param>
        /// <returns></returns>
        public abstract bool Initialize(ProviderQuery ProviderQuery);

        /// <summary>
        /// Method to Refresh User Token of Page Iterator
        /// </summary>
        /// <returns>True on Refresh is Successfull</returns>
        public virtual bool RefreshToken()
        {
           // With no authenticator set, the iterator reports that the refresh failed instead of
           // throwing.
           if (Authenticator != null)
               return Authenticator.RefreshToken();
            // A false result is the only signal here that the token was not refreshed.
            return  false;
        }
    }
}
