/*
 * Builds signed-in providers for the tests. Config assembles an AuthenticationConfig for one user,
 * with a service-account key whose path comes from an environment variable and scopes for every
 * workload. SignIn hands that config to a GoogleAuthenticator and initializes a provider with it.
 * AllPages drains a page iterator, and Unique makes distinct names for items the tests create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrinoVex.Web.Common;
using PrinoVex.Web.Google;

namespace PrinoVex.Tests
{
    /// <summary>
    /// Users of the stand-in's seed (stubs/google-standin-seed.json) and providers signed in as
    /// them, joined as a caller of the libraries joins them.
    /// </summary>
    public static class StandIn
    {
        /// <summary>
        /// Admin is set as the admin ID in every config built here, whichever user is signed in.
        /// </summary>
        public const string Admin = "admin@prinovex.test";
        public const string Alice = "alice@prinovex.test";
        public const string Bob = "bob@prinovex.test";
        public const string Carol = "carol@prinovex.test";
        public const string Dave = "dave@prinovex.test";

        public static AuthenticationConfig Config(string User)
        {
            // Fails at once without the key path, naming the script that sets the variable.
            string KeyPath = Environment.GetEnvironmentVariable("GOOGLE_STANDIN_P12")
                ?? throw new InvalidOperationException("Run the tests through stubs/google-standin.sh");
            // Scopes from all five groups are joined into one list, so a single config can serve
            // any provider the tests sign in.
            List<string> Scopes = GoogleConstant.ReadUserScopes.Concat(GoogleConstant.ReadEmailScopes)
                .Concat(GoogleConstant.WriteCalendarScopes).Concat(GoogleConstant.WriteContactsScopes)
                .Concat(GoogleConstant.WriteDocumentScopes).ToList();
            return new AuthenticationConfig(default(AuthenticationType))
                .SetAdminID(Admin)
                .SetUserID(User)
                .SetApplicationName("PrinoVex tests")
                .SetScope(Scopes.ToArray())
                .SetSelectedWorkloads(new[] { "Email", "Calendar", "Document", "Contact" })
                .SetServiceAccount(new ServiceAccount
                {
                    ServiceAccountID = "migration@prinovex-test.iam.gserviceaccount.com",
                    CertificateFile = new CertificateFile { Path = KeyPath }
                });
        }

        /// <summary>
        /// Sets the authenticator and user context first and calls Initialize last. A null Context
        /// becomes a new ProviderUserContext.
        /// </summary>
        public static TProvider SignIn<TProvider, T>(string User, ProviderUserContext Context = null)
            where TProvider : IProvider<T>, new() where T : ProviderItem
        {
            TProvider Provider = new TProvider();
            Provider.SetAuthenticator(new GoogleAuthenticator().Initialize(Config(User)));
            Provider.SetProviderUserContext(Context ?? new ProviderUserContext());
            Provider.Initialize();
            return Provider;
        }

        /// <summary>
        /// Every page of an iterator, the first read before HasNextPage is asked.
        /// </summary>
        public static List<List<T>> AllPages<T>(IPageIterator<T> Iterator)
        {
            List<List<T>> Pages = new List<List<T>>();
            // Because the loop body runs before the check, the result always holds at least one
            // page, even for an empty listing.
            do
            {
                Pages.Add(Iterator.GetPageData());
            } while (Iterator.HasNextPage());
            return Pages;
        }

        /// <summary>
        /// Appends a space and the first eight hex characters of a new GUID, so repeated runs
        /// create items with different names.
        /// </summary>
        public static string Unique(string Prefix) => Prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
