/*
 * Holds the settings needed to authenticate against a mail or file source, and converts them to
 * and from JSON with Newtonsoft.Json. A caller creates AuthenticationConfig with an authentication
 * type, chains the Set methods (each returns the same instance), and ends with Build. The nested
 * account, server, certificate, OAuth and IMAP types are plain holders that are serialized inside
 * the parent object. DomainName is shared state: SetAdminID, SetUserID and Sync each overwrite it
 * from an address, so whichever of them runs last decides its value.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PrinoVex.Web.Common
{
    public class AuthenticationConfig
    {
        /// <summary>
        /// [JsonProperty] is what lets Newtonsoft.Json assign these private setters when reading
        /// JSON; without it such properties would be written out but skipped on the way back in.
        /// </summary>
        [JsonProperty]
        public AuthenticationType AuthenticationType { get; private set; }
        [JsonProperty]
        public string ApplicationID { get; private set; }
        [JsonProperty]
        public string ApplicationName { get; private set; }
        [JsonProperty]
        public ServiceAccount ServiceAccount { get; private set; }
        [JsonProperty]
        public ExchangeServer ExchangeServer { get; private set; }
        [JsonProperty]
        public OAuth OAuth { get; private set; }
        [JsonProperty]
        public IMAP IMAP { get; private set; }
        [JsonProperty]
        public FileSystem FileSystem { get; private set; }
        [JsonProperty]
        public Domino Domino { get; private set; }
        [JsonProperty]
        public string LoginAuthority { get; private set; }
        [JsonProperty]
        public string ServerUrl { get; private set; }
        [JsonProperty]
        public string AdminEmailID { get; private set; }
        [JsonProperty]
        public string[] Scope { get; private set; }
        [JsonProperty]
        public string Token { get; private set; }
        /// <summary>
        /// _userId has no [JsonProperty]. UserID is still written out because its getter is public,
        /// but its private setter is not used when reading. After a round trip, UserID therefore
        /// reports AdminEmailID unless SetUserID is called again.
        /// </summary>
        private string _userId;
        public string UserID
        {
            get
            {
                // A null or empty user falls back to the admin address; with only SetAdminID
                // called, UserID returns that admin address.
                if (! String.IsNullOrEmpty(this._userId))
                    return this._userId;
                return AdminEmailID;
            }
            private set
            {
                this._userId = value;
            }
        }
        [JsonProperty]
        public string Password { get; private set; }
        [JsonProperty]
        public bool IsAdminUser { get; private set; }
        [JsonProperty]
        public string DomainName { get; private set; }
        [JsonProperty]
        public string[] SelectedWorkloads { get; private set; }
        [JsonProperty]
        public AuthenticationMode AuthenticationMode { get; private set; }
        [JsonProperty]
        public Boolean IsDomino { get; private set; }

        /// <summary>
        /// Newtonsoft.Json also uses this constructor when deserializing, matching its parameter to
        /// the AuthenticationType JSON field. Any objects present in the JSON then replace the
        /// defaults made here. OAuth, IMAP and Domino get no default and stay null until set.
        /// </summary>
        public AuthenticationConfig(AuthenticationType AuthenticationType)
        {
            this.AuthenticationType = AuthenticationType;

            ServiceAccount = new ServiceAccount();
            ExchangeServer = new ExchangeServer();
            FileSystem = new FileSystem();
        }

        public AuthenticationConfig SetSelectedWorkloads(string[] SelectedWorkloads)
        {
            this.SelectedWorkloads = SelectedWorkloads;
            return this;
        }

        public AuthenticationConfig SetAuthenticationMode(AuthenticationMode AuthenticationMode)
        {
            this.AuthenticationMode = AuthenticationMode;
            return this;
        }

        public AuthenticationConfig SetIsAdminUser(Boolean Isadmin)
        {
            this.IsAdminUser = Isadmin;
            return this;
        }

        public AuthenticationConfig SetIsDomino(Boolean Isdomino)
        {
            this.IsDomino = Isdomino;
            return this;
        }

        /// <summary>
        /// Also overwrites DomainName from the admin address, so a later SetUserID replaces it with
        /// the user's domain, and vice versa.
        /// </summary>
        public AuthenticationConfig SetAdminID(string AdminEmailId)
        {
            this.AdminEmailID = AdminEmailId;
            this.SetDomainName(Helper.GetDomainNameFromEmailAdress(AdminEmailId));
            return this;
        }

        public AuthenticationConfig SetExchangeServer(ExchangeServer ExchangeServer)
        {
            this.ExchangeServer = ExchangeServer;
            return this;
        }

        /// <summary>
        /// Sets the user and derives DomainName again from the user's address, replacing any domain
        /// taken earlier from the admin address.
        /// </summary>
        public AuthenticationConfig SetUserID(string UserEmailID)
        {
            this.UserID = UserEmailID;
            this.SetDomainName(Helper.GetDomainNameFromEmailAdress(UserEmailID));
            return this;
        }

        /// <summary>
        /// A later SetAdminID or SetUserID overwrites the value given here, as does Sync when an
        /// admin address is present.
        /// </summary>
        public AuthenticationConfig SetDomainName(string DomainName)
        {
            this.DomainName = DomainName;
            return this;
        }

        public AuthenticationConfig SetApplicationName(string ApplicationName)
        {
            this.ApplicationName = ApplicationName;
            return this;
        }

        public AuthenticationConfig SetPassword(string Password)
        {
            this.Password = Password;
            return this;
        }

        public AuthenticationConfig SetApplicationID(string ApplicationID)
        {
            this.ApplicationID = ApplicationID;
            return this;
        }

        public AuthenticationConfig SetLoginAuthority(string LoginAuthority)
        {
            this.LoginAuthority = LoginAuthority;
            return this;
        }

        public AuthenticationConfig SetServerUrl(string ServerUrl)
        {
            this.ServerUrl = ServerUrl;
            return this;
        }

        public AuthenticationConfig SetToken(string Token)
        {
            this.Token = Token;
            return this;
        }

        public AuthenticationConfig SetScope(string[] Scope)
        {
            this.Scope = Scope;
            return this;
        }

        public AuthenticationConfig SetServiceAccount(ServiceAccount ServiceAccount)
        {
            this.ServiceAccount = ServiceAccount;
            return this;
        }

        public AuthenticationConfig SetOAuth(OAuth OAuth)
        {
            this.OAuth = OAuth;
            return this;
        }

        public AuthenticationConfig SetIMAP(IMAP IMAP)
        {
            this.IMAP = IMAP;
            return this;
        }

        public AuthenticationConfig SetFileSystem(FileSystem FileSystem)
        {
            this.FileSystem = FileSystem;
            return this;
        }

        public AuthenticationConfig SetDomino(Domino Domino)
        {
            this.Domino = Domino;
            return this;
        }

        /// <summary>
        /// Returns the same instance as is; no field is checked for presence or consistency.
        /// </summary>
        public AuthenticationConfig Build()
        {
            return this;
        }
        /// <summary>
        /// Recomputes DomainName from AdminEmailID, which undoes an earlier SetDomainName or
        /// SetUserID. With no admin address, the current DomainName is kept.
        /// </summary>
        public AuthenticationConfig Sync()
        {
            if (!String.IsNullOrEmpty(this.AdminEmailID))
                SetDomainName(Helper.GetDomainNameFromEmailAdress(this.AdminEmailID));
            return this;
        }

        /// <summary>
        /// Writes every public property, including the computed UserID and the password fields, as
        /// they currently stand.
        /// </summary>
        public String SerializeToJSonString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Does not call Sync, so DomainName is whatever the JSON held until Sync or a Set method
        /// changes it.
        /// </summary>
        public static AuthenticationConfig DeserializeFromJSonString(String JSonString)
        {
            return JsonConvert.DeserializeObject<AuthenticationConfig>(JSonString);
        }
    }

    public class ServiceAccount
    {
        [JsonProperty]
        public string ServiceAccountID { get; set; }
        [JsonProperty]
        public CertificateFile CertificateFile { get; set; }

        /// <summary>
        /// Starts with an empty CertificateFile so callers can set its fields without a null check.
        /// </summary>
        public ServiceAccount()
        {
            CertificateFile = new CertificateFile();
        }
    }

    public class CertificateFile
    {
        [JsonProperty]
        public string Name { get; set; }
        [JsonProperty]
        public string Content { get; set; }
        [JsonProperty]
        public string Path { get; set; }
        [JsonProperty]
        public string Password { get; set; }

        /// <summary>
        /// Empty strings rather than null, so the IsNullOrEmpty checks in GetBytes treat an unset
        /// field and a blank one the same way.
        /// </summary>
        public CertificateFile()
        {
            Name = String.Empty;
            Content = String.Empty;
            Path = String.Empty;
            Password = String.Empty;
        }

        /// <summary>
        /// Content takes priority over Path. Returns null when Content is empty and Path is empty
        /// or names no existing file.
        /// </summary>
        public Byte[] GetBytes()
        {
            Byte[] Data = null;
            if (!String.IsNullOrEmpty(Content))
            {
                try
                {
                    Data = Convert.FromBase64String(Content);
                }
                catch (Exception)
                {
                    // If Content is not plain base64, retries after removing a PKCS#12 data-URI
                    // prefix; if that still fails, the exception propagates to the caller.
                    Data = Convert.FromBase64String(Content.Replace("data:application/x-pkcs12;base64,", ""));
                }
            }
            else if ((!String.IsNullOrEmpty(Path)) && (System.IO.File.Exists(Path)))
            {
                Byte[] FileData = System.IO.File.ReadAllBytes(Path);
                // Caches the file as base64 in Content, so later calls and serialization take the
                // Content branch and no longer read the file.
                Content = Convert.ToBase64String(FileData);
                return FileData;
            }
            return Data;
        }
    }

    public class ExchangeServer
    {
        /// <summary>
        /// Defaults to empty addresses, no subdomains and Exchange 2013, so a config built without
        /// SetExchangeServer still serializes complete values.
        /// </summary>
        public ExchangeServer()
        {
            ActiveDirectoryIP = string.Empty;
            IncludeSubDomain = false;
            ServerIP = string.Empty;
            ExchangeServerVersion = Common.ExchangeServerVersion.EXCHANGE2013;
        }

        [JsonProperty]
        public string ActiveDirectoryIP { get; set; }
        [JsonProperty]
        public bool IncludeSubDomain { get; set; }
        [JsonProperty]
        public string ServerIP { get; set; }
        /// <summary>
        /// StringEnumConverter writes the version as its enum name instead of its number, and reads
        /// it back by name.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        public ExchangeServerVersion ExchangeServerVersion { get; set; }
    }

    /// <summary>
    /// Has no constructor, so a new OAuth starts with all three fields null.
    /// </summary>
    public class OAuth
    {
        [JsonProperty]
        public string ClientID { get; set; }
        [JsonProperty]
        public string Secretkey { get; set; }
        [JsonProperty]
        public string TokenPath { get; set; }
    }

    public class IMAP
    {
        /// <summary>
        /// The port is kept as a string; nothing here parses it or checks its range.
        /// </summary>
        [JsonProperty]
        public string PortNumber { get; set; }
    }
}
