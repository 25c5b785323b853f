/*
 * Authentication runs in three steps: Initialize stores the config, Authenticate builds a
 * credential that acts as the config's user with its scopes and certificate, then fetches the
 * first token. RefreshToken asks for a new token on that same credential, so it needs Authenticate
 * to have run first.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Http;
using PrinoVex.Web.Common;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace PrinoVex.Web.Google
{
    /// <summary>
    /// Signs in with the service account of the config, acting as the config's user. Each
    /// Authenticate makes a new credential, so a provider that re-initializes as another user gets
    /// that user's token.
    /// </summary>
    public class GoogleAuthenticator : IAuthenticator
    {
        private ServiceAccountCredential ServiceAccountCredential;

        public AuthenticationConfig AuthenticationConfig { get; private set; }

        public string UserEmailID => AuthenticationConfig?.UserID;

        /// <summary>
        /// Stays null until a token has been fetched, and then shows the latest one.
        /// </summary>
        public string Token => ServiceAccountCredential?.Token?.AccessToken;

        public IConfigurableHttpClientInitializer Credential => ServiceAccountCredential;

        public IAuthenticator Initialize(AuthenticationConfig AuthenticationConfig)
        {
            this.AuthenticationConfig = AuthenticationConfig;
            return this;
        }

        public bool Authenticate()
        {
            X509Certificate2 Certificate = X509CertificateLoader.LoadPkcs12(
                AuthenticationConfig.ServiceAccount.CertificateFile.GetBytes(), GoogleConstant.CertificatePassword, X509KeyStorageFlags.Exportable);
            ServiceAccountCredential = new ServiceAccountCredential(
                new ServiceAccountCredential.Initializer(AuthenticationConfig.ServiceAccount.ServiceAccountID)
                {
                    Scopes = AuthenticationConfig.Scope,
                    User = AuthenticationConfig.UserID
                }.FromCertificate(Certificate));
            // False here means the credential was built but no token came back.
            return RefreshToken();
        }

        public bool RefreshToken()
        {
            // Blocks until the request ends; a failure arrives wrapped in an AggregateException.
            return ServiceAccountCredential.RequestAccessTokenAsync(CancellationToken.None).Result;
        }
    }
}
