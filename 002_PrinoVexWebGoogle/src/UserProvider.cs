/*
 * Reads Google Workspace users through the Admin Directory API and checks which apps each user can
 * reach. Initialize builds the shared DirectoryServiceObj. Read and IsAdminUser query it directly,
 * and the nested UserIterator reaches it through its provider reference to page through the
 * customer's users, carrying the next-page token between GetPageData calls. GetUserMetaData
 * re-authenticates the shared Authenticator as the given user. It then runs Gmail, Calendar and
 * Drive probes, each rebuilding its service from that credential and reporting success or failure
 * as Enabled. Failures in public members are wrapped in ProviderException with ErrorCode.Unknown
 * and the original exception.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using PrinoVex.Web.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using User = Google.Apis.Admin.Directory.directory_v1.Data.User;

namespace PrinoVex.Web.Google
{
    public class UserProvider : GoogleBaseProvider<UserItem>, IUserProvider<UserItem>
    {
        /// <summary>
        /// Pages through the user list. Initialize builds the request once, then each GetPageData
        /// call executes it and keeps the response, whose NextPageToken drives HasNextPage and is
        /// fed into the next request.
        /// </summary>
        public class UserIterator : BasePageIterator<UserItem>
        {
            #region Prviate Properties

            /// <summary>
            /// Owning provider: supplies DirectoryServiceObj when the request is built and is
            /// passed as the context argument of every InvokeApiCall.
            /// </summary>
            private readonly UserProvider Context;
            /// <summary>
            /// Built by Initialize and reused for every page, with only its PageToken changing
            /// between calls, so Initialize must run before GetPageData.
            /// </summary>
            private UsersResource.ListRequest UserListRequestObj;
            /// <summary>
            /// Last response received; it stays null until the first GetPageData, which is how that
            /// first call knows to send no page token.
            /// </summary>
            private global::Google.Apis.Admin.Directory.directory_v1.Data.Users UsersList;

            #endregion

            #region Public Methods

            /// <summary>
            /// Takes the provider's UserEmailID and Authenticator so the iterator works under the
            /// same identity. DirectoryServiceObj is read later in Initialize, so the provider's
            /// own Initialize must have run first.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public UserIterator(UserProvider Context)
            {
                this.Context = Context;
                this.UserEmailID = this.Context.UserEmailID;
                Authenticator = this.Context.Authenticator;
            }

            #endregion

            #region IPageIterator

            /// <summary>
            /// Fetches one page. On the first call UsersList is null, so no token is set and the
            /// first page is returned. If a response then carries NextPageToken "t2", the next call
            /// asks for page t2, and a response without a token ends paging.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override List<UserItem> GetPageData()
            {
                try
                {
                    var Page = new List<UserItem>();
                    if (UsersList != null && UsersList.NextPageToken != null)
                    {
                        UserListRequestObj.PageToken = UsersList.NextPageToken;
                    }

                    UsersList = GoogleHelper.InvokeApiCall(() => { return UserListRequestObj.Execute(); }, Context);
                    if (UsersList != null && UsersList.UsersValue != null)
                    {
                        // Each user becomes a UserItem built from PrimaryEmail and the raw user,
                        // with ItemID set to PrimaryEmail. A missing Name leaves FirstName and
                        // LastName null, and a response without UsersValue yields an empty list.
                        Page = UsersList.UsersValue.Select(user => new UserItem(user.PrimaryEmail, user)
                        {
                            ItemID = user.PrimaryEmail,
                            FirstName = user.Name?.GivenName,
                            LastName = user.Name?.FamilyName
                        }).ToList();
                    }

                    return Page;
                }
                catch (Exception Ex)
                {
                    // Any failure surfaces as ProviderException, with the original exception kept
                    // inside the Error.
                    throw new ProviderException("Error getting user page data", new Error(ErrorCode.Unknown, Ex));
                }
            }

            /// <summary>
            /// True only while the last response held a next-page token, so it is false before the
            /// first GetPageData.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool HasNextPage()
            {
                return UsersList != null && UsersList.NextPageToken != null;
            }

            /// <summary>
            /// Builds the list request for the customer's whole directory, sorted ascending; page
            /// size and field selection come from the query.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override bool Initialize(ProviderQuery ProviderQuery)
            {
                try
                {
                    UserListRequestObj = Context.DirectoryServiceObj.Users.List();
                    // "my_customer" is the Directory API alias for the customer of the
                    // authenticated account.
                    UserListRequestObj.Customer = "my_customer";
                    // SelectFields are joined into a partial-response field mask:
                    // ["nextPageToken", "users(primaryEmail,name)"] gives
                    // "nextPageToken,users(primaryEmail,name)". Paging only continues when
                    // nextPageToken is among them.
                    UserListRequestObj.Fields = string.Join(",", ProviderQuery.SelectFields);
                    UserListRequestObj.MaxResults = ProviderQuery.PageSize;
                    UserListRequestObj.SortOrder = UsersResource.ListRequest.SortOrderEnum.ASCENDING;
                }
                catch (Exception Ex)
                {
                    throw new ProviderException("Error initialize user provider", new Error(ErrorCode.Unknown, Ex));
                }

                return UserListRequestObj != null;
            }

            #endregion
        }

        #region Public Member        
        /// <summary>
        /// Directory client built by Initialize from the credential current at that time; it is
        /// shared with UserIterator.
        /// </summary>
        public DirectoryService DirectoryServiceObj;
        /// <summary>
        /// Gmail, Calendar and Drive clients are rebuilt by each probe, which disposes the previous
        /// instance first.
        /// </summary>
        private GmailService GmailServiceObj;
        private global::Google.Apis.Calendar.v3.CalendarService CalendarService;
        private global::Google.Apis.Drive.v3.DriveService DriveServiceObj;

        #endregion

        #region IProvider

        /// <summary>
        /// Looks up one user by ProviderSelect.ItemID and wraps it with PrimaryEmail as ItemID;
        /// returns null when the call yields no user.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override UserItem Read(ProviderSelect ProviderSelect)
        {
            try
            {
                var User = GoogleHelper.InvokeApiCall(() => { return DirectoryServiceObj.Users.Get(ProviderSelect.ItemID).Execute(); }, this);
                if (User != null)
                {
                    return new UserItem(User.PrimaryEmail, User) { ItemID = User.PrimaryEmail };
                }

                return null;
            }
            catch (Exception Ex)
            {
                throw new ProviderException("Error reading user", new Error(ErrorCode.Unknown, Ex));
            }
        }

        /// <summary>
        /// base.Initialize runs first, then the directory client is built from Authenticator's
        /// current Credential and ApplicationName. Call this before any read so that
        /// DirectoryServiceObj is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IProvider<UserItem> Initialize()
        {
            try
            {
                base.Initialize();
                DirectoryServiceObj = new DirectoryService(new global::Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = Authenticator.Credential,
                    ApplicationName = Authenticator.AuthenticationConfig.ApplicationName
                });

                return this;
            }
            catch (Exception Ex)
            {
                throw new ProviderException("Error initialize user provider", new Error(ErrorCode.Unknown, Ex));
            }
        }

        /// <summary>
        /// Returns an iterator already initialized for the query; the bool from Initialize is not
        /// checked, and no page is fetched until GetPageData.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IPageIterator<UserItem> Read(ProviderQuery ProviderQuery)
        {
            var Iterator = new UserIterator(this);
            Iterator.Initialize(ProviderQuery);
            return Iterator;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ReAuthenticateService()
        {
            return this.Authenticator.RefreshToken();
        }

        #endregion

        #region Unused Methods

        /// <summary>
        /// Writing and folder operations are not supported: each member in this region throws
        /// NotImplementedException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override UserItem Write(UserItem UserItem)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Dictionary<string, UserItem> Write(List<UserItem> UserItems)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override FolderItem ReadFolder(ProviderSelect ProviderSelect)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IPageIterator<FolderItem> ReadFolder(ProviderQuery ProviderQuery)
        {
            throw new NotImplementedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override FolderItem WriteFolder(FolderItem Item)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region IUserProvider

        /// <summary>
        /// IsAdmin is a nullable flag; only an explicit true gives true, while null, false or no
        /// returned user give false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAdminUser(UserItem UserItem)
        {
            try
            {
                var User = GoogleHelper.InvokeApiCall(() => { return DirectoryServiceObj.Users.Get(UserItem.ItemID).Execute(); }, this);
                if (User != null && User.IsAdmin != null && User.IsAdmin == true)
                {
                    return true;
                }

                return false;
            }
            catch (Exception Ex)
            {
                throw new ProviderException("Error in IsAdminUser ", new Error(ErrorCode.Unknown, Ex));
            }
        }

        /// <summary>
        /// Switches the shared Authenticator to the user as a non-admin, then records existence,
        /// active state and app access for each selected workload.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UserMetaData GetUserMetaData(UserItem UserItem)
        {
            UserMetaData UserMetaDataObj = null;
            try
            {
                Authenticator
                    .Initialize(Authenticator.AuthenticationConfig.SetUserID(UserItem.UserEmailID).SetIsAdminUser(false))
                    .Authenticate();

                UserMetaDataObj = new UserMetaData(UserItem.UserEmailID);
                UserAppMetaData AppMetaDataObj = new UserAppMetaData(UserItem.UserEmailID);

                // Looked up by UserEmailID, not ItemID. If the lookup yields null or an exception
                // escapes, the method ends in ProviderException rather than returning metadata.
                var UserObj = GoogleHelper.InvokeApiCall(() => { return DirectoryServiceObj.Users.Get(UserItem.UserEmailID).Execute(); }, this);
                UserMetaDataObj.SetIsUserExist(true);
                // Only Suspended false makes the user active; a null Suspended flag, like true,
                // gives inactive.
                UserMetaDataObj.SetIsActive(UserObj.Suspended == false);
                UserMetaDataObj.SetUserAppMetaData(AppMetaDataObj);

                // Each probe runs only for a selected workload, so an unselected one leaves its
                // entry null.
                if (Authenticator.AuthenticationConfig.SelectedWorkloads.Contains("Email"))
                {
                    UserMetaDataObj.UserAppMetaData.Email = IsEmailEnable(UserItem.UserEmailID);
                }

                if (Authenticator.AuthenticationConfig.SelectedWorkloads.Contains("Calendar"))
                {
                    UserMetaDataObj.UserAppMetaData.Calendar = IsCalendarEnable(UserItem.UserEmailID);
                }

                if (Authenticator.AuthenticationConfig.SelectedWorkloads.Contains("Document"))
                {
                    UserMetaDataObj.UserAppMetaData.Document = IsDriveEnable(UserItem.UserEmailID);
                }

                // Contact is derived rather than probed, so it must follow the Email and Document
                // probes. It is false only when both are explicitly false. For example, Email
                // false with Document unselected (null) gives true, and Email true or null gives
                // true.
                if (Authenticator.AuthenticationConfig.SelectedWorkloads.Contains("Contact"))
                {
                    //Contact status is deprecated. We are providing email attribute for user contact status.
                    if (UserMetaDataObj.UserAppMetaData.Email?.Enabled != null && UserMetaDataObj.UserAppMetaData.Email.Enabled.Value == false)
                    {
                        if (UserMetaDataObj.UserAppMetaData.Document?.Enabled != null && UserMetaDataObj.UserAppMetaData.Document.Enabled.Value == false)
                        {
                            UserMetaDataObj.UserAppMetaData.Contact = new AppMetaData();
                            UserMetaDataObj.UserAppMetaData.Contact.Enabled = false;
                        }
                        else
                        {
                            UserMetaDataObj.UserAppMetaData.Contact = new AppMetaData();
                            UserMetaDataObj.UserAppMetaData.Contact.Enabled = true;
                        }
                    }
                    else
                    {
                        UserMetaDataObj.UserAppMetaData.Contact = new AppMetaData();
                        UserMetaDataObj.UserAppMetaData.Contact.Enabled = true;
                    }
                }
            }
            catch (Exception Ex)
            {
                throw new ProviderException("Error in GetUserMetaData ", new Error(ErrorCode.Unknown, Ex));
            }

            return UserMetaDataObj;
        }

        /// <summary>
        /// Probes Gmail by fetching the user's INBOX label. The label itself is discarded; only
        /// whether the call succeeds matters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AppMetaData IsEmailEnable(string userEmailID)
        {
            AppMetaData AppMetaDataObj = null;
            try
            {
                AppMetaDataObj = new AppMetaData();
                // Each probe rebuilds its service from the current credential, which
                // GetUserMetaData has just switched to the checked user, disposing the one before.
                base.Initialize();
                GmailServiceObj?.Dispose();
                GmailServiceObj = new GmailService(new global::Google.Apis.Services.BaseClientService.Initializer()
                {
                    ApplicationName = Authenticator.AuthenticationConfig.ApplicationName,
                    HttpClientInitializer = Authenticator.Credential
                });
                GoogleHelper.InvokeApiCall(() => { return GmailServiceObj.Users.Labels.Get(userEmailID, "INBOX").Execute(); }, this);
                AppMetaDataObj.Enabled = true;
            }
            catch (Exception)
            {
                // Any exception, from rebuilding the service or from the call, reads as Gmail
                // disabled and is not rethrown.
                AppMetaDataObj.Enabled = false;
            }

            return AppMetaDataObj;
        }

        /// <summary>
        /// Probes Drive by fetching the "root" folder of the account the current credential stands
        /// for; userEmailID is not part of the request.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AppMetaData IsDriveEnable(string userEmailID)
        {
            AppMetaData AppMetaDataObj = null;
            try
            {
                AppMetaDataObj = new AppMetaData();
                base.Initialize();
                DriveServiceObj?.Dispose();
                DriveServiceObj = new global::Google.Apis.Drive.v3.DriveService(new global::Google.Apis.Services.BaseClientService.Initializer()
                {
                    ApplicationName = Authenticator.AuthenticationConfig.ApplicationName,
                    HttpClientInitializer = Authenticator.Credential
                });
                GoogleHelper.InvokeApiCall(() => { return DriveServiceObj.Files.Get("root").Execute(); }, this);
                AppMetaDataObj.Enabled = true;
            }
            catch (Exception)
            {
                AppMetaDataObj.Enabled = false;
            }

            return AppMetaDataObj;
        }

        /// <summary>
        /// Probes Calendar by listing the calendars of the credential's account. As with the other
        /// probes, any exception gives Enabled false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AppMetaData IsCalendarEnable(string userEmailID)
        {
            AppMetaData AppMetaDataObj = null;
            try
            {
                AppMetaDataObj = new AppMetaData();
                base.Initialize();
                CalendarService?.Dispose();
                CalendarService = new global::Google.Apis.Calendar.v3.CalendarService(new global::Google.Apis.Services.BaseClientService.Initializer()
                {
                    ApplicationName = Authenticator.AuthenticationConfig.ApplicationName,
                    HttpClientInitializer = Authenticator.Credential
                });

                GoogleHelper.InvokeApiCall(() => { return CalendarService.CalendarList.List().Execute(); }, this);
                AppMetaDataObj.Enabled = true;
            }
            catch (Exception)
            {
                AppMetaDataObj.Enabled = false;
            }

            return AppMetaDataObj;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void IsContactEnable()
        {
        }

        #endregion
    }
}
