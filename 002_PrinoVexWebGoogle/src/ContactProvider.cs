/*
 * Reads, pages through and writes a user's contacts and contact groups through the Google Contacts
 * (GData) API, turning each Contact or Group into a ContactItem or FolderItem. The provider builds
 * one ContactsRequest from a service-account access token, and both nested iterators reach it
 * through their Context reference. After a token refresh the request is rebuilt, so every later
 * call uses the new token. Initialize must run before any read or write, because ContactRequestObj
 * is created there. Photo download failures are attached to items as warnings; every other failure
 * is rethrown wrapped in a ProviderException.
 */
using PrinoVex.Web.Common;
using Google.GData.Contacts;
using Google.Contacts;
using Google.Apis.Auth.OAuth2;
using System;
using System.Collections.Generic;
using System.Threading;
using Google.GData.Client;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using Group = Google.Contacts.Group;

namespace PrinoVex.Web.Google {
    public class ContactProvider : GoogleBaseProvider<ContactItem>, IContactProvider<ContactItem> {
        /// <summary>
        /// Shared by the provider and its iterators, and replaced as a whole by
        /// PrepareContactsRequest. Holding a reference to an older instance would keep its expired
        /// token.
        /// </summary>
        public ContactsRequest ContactRequestObj;
		/// <summary>
		/// Cache of destination groups, filled on the first WriteFolder call and used to find
		/// groups by title.
		/// </summary>
		List<FolderItem> DestinationFolders;

        /// <summary>
        /// Read contact single item
        /// </summary>
        /// <param name="ProviderSelect"></param>
        /// <returns></returns>
        public override ContactItem Read(ProviderSelect ProviderSelect) {
            // Stays null if the API returns no contact, and then null is returned.
            ContactItem ToReturnContactItem = null;
            try {
                Uri ContactItemURI = null;
                Contact Sourcecontact = null;
                byte[] PhotoBytes = null;

                string ContactID = ProviderSelect.ItemID;
                if (!ContactID.Contains("https")) {
                    var ToReplaceString = ContactID.Substring(0, ContactID.IndexOf(":"));
                    ContactID = ContactID.Replace(ToReplaceString, ToReplaceString + "s");
                }

                ContactItemURI = new Uri(ContactID);
                Sourcecontact = GoogleHelper.InvokeApiCall(() => ContactRequestObj.Retrieve<Contact>(ContactItemURI), this);
                if (Sourcecontact != null) {
                    // The photo is read separately; a failure there comes back as an Error rather
                    // than an exception, so the contact is still returned.
                    Error ex = GoogleHelper.InvokeApiCall(() => ReadContactPhoto(Sourcecontact, out PhotoBytes), this);

                    ToReturnContactItem = new ContactItem(UserEmailID, Sourcecontact) {
                        Photobytes = PhotoBytes,
                        ItemID = Sourcecontact.Id,
                        ItemName = Sourcecontact.Title,
                        ItemDateTime = Sourcecontact.Updated.ToUniversalTime(),
                        ParentItemID = Sourcecontact.GroupMembership?.Count > 0 ? Sourcecontact.GroupMembership[Sourcecontact.GroupMembership.Count - 1].HRef : null,
                    };
                    // Attaches the photo error, if there was one, as a warning on the item.
                    Helper.AddWarningErrortoItem(ToReturnContactItem, ex);
                }
            } catch (Exception ex) {
                throw new ProviderException("Error reading contact", new Error(ErrorCode.Generic_Error_Code, ex));
            }
            return ToReturnContactItem;
        }

        /// <summary>
        /// Download the photo of a contact, if it has one
        /// </summary>
        private Error ReadContactPhoto(Contact entry, out byte[] PhotoBytes) {
            PhotoBytes = null;
            try {
                // Contacts with no photo have a null PhotoEtag and are skipped, leaving PhotoBytes
                // null.
                if (entry.PhotoEtag != null) {
                    using (Stream PhotoStream = ContactRequestObj.Service.Query(entry.PhotoUri)) {
                        // Copies the response in 8192-byte chunks until Read returns 0, so a photo
                        // of any size ends up in one array.
                        byte[] Buffer = new byte[8192];
                        using (MemoryStream PhotoMemoryStream = new MemoryStream()) {
                            int BytesRead;
                            while ((BytesRead = PhotoStream.Read(Buffer, 0, Buffer.Length)) > 0) {
                                PhotoMemoryStream.Write(Buffer, 0, BytesRead);
                            }
                            PhotoBytes = PhotoMemoryStream.ToArray();
                        }
                    }
                }
            } catch (Exception ex) {
                // Failures are returned, not thrown, so callers can record them as warnings and go
                // on.
                return new Error(ErrorCode.Generic_Error_Code, new ProviderException("Error getting user page data", new Error(ErrorCode.Generic_Error_Code, ex)));
            }
            return null;
        }

        public override IPageIterator<ContactItem> Read(ProviderQuery ProviderQuery) {
            // The iterator shares this provider's request and credentials; Initialize must run
            // before GetPageData, since it builds the query.
            ContactIterator CntIterator = new ContactIterator(this);
            CntIterator.Initialize(ProviderQuery);
            return CntIterator;
        }

        public override bool RefreshToken() {
            // The access token is fixed inside RequestSettings when the request is built, so a
            // refresh must rebuild ContactsRequest to take effect.
            if (base.RefreshToken()) {
                PrepareContactsRequest();
                return true;
            }
            return false;
        }

        public class ContactIterator : BasePageIterator<ContactItem> {
            #region Page Iterator Implementation

            ContactProvider Context = null;
            /// <summary>
            /// Starts true and only ever turns false, on the first empty page.
            /// </summary>
            public Boolean NextPage = true;
            ContactsQuery ContactQueryObj;
            public String CLASS_NAME = "ContactIterator";
            /// <summary>
            /// GData start indexes count from 1, so the first page begins at entry 1.
            /// </summary>
            public int StartIndex = 1;

            public ContactIterator(ContactProvider contactProvider) {
                Context = contactProvider;
                this.UserEmailID = Context.UserEmailID;
                this.Authenticator = contactProvider.Authenticator;
            }

            public override List<ContactItem> GetPageData() {

                Feed<Contact> objContactsFeed = null;
                List<ContactItem> ToRetrunContactList = new List<ContactItem>();
                ContactItem objContactItem = null;
                try {
                    GoogleHelper.InvokeApiCall(() => {
                        objContactsFeed = Context.ContactRequestObj.Get<Contact>(ContactQueryObj);
                        foreach (Contact entry in objContactsFeed.Entries) {
                            // Each entry's photo is downloaded in turn, adding one extra request
                            // per contact that has a photo.
                            Error ProcessStatus = Context.ReadContactPhoto(entry, out byte[] Photobytes);

                            objContactItem = new ContactItem(UserEmailID, entry) {
                                Photobytes = Photobytes,
                                ItemDateTime = entry.Updated,
                                ItemID = entry.Id,
                                ItemName = entry.Title,
                                ParentItemID = entry.GroupMembership?.Count > 0 ? entry.GroupMembership[entry.GroupMembership.Count - 1].HRef : null,
                            };
                            Helper.AddWarningErrortoItem(objContactItem, ProcessStatus);
                            ToRetrunContactList.Add(objContactItem);
                        }
                        return ToRetrunContactList;
                    }, this);
                    // Moves the offset past the items just read: with PageSize 100 and StartIndex
                    // 1, a full page of 100 sets StartIndex to 101 for the next call.
                    ContactQueryObj.StartIndex = ContactQueryObj.StartIndex + ToRetrunContactList.Count;
                    // An empty feed marks the end of the contacts.
                    if (objContactsFeed.Entries.Count() <= 0) {
                        NextPage = false;
                    }
                } catch (Exception ex) {
                    throw new ProviderException("Error getting contact iterator", new Error(ErrorCode.Generic_Error_Code, ex));
                } finally {
                    // Also runs when the call throws, since the list is then still empty; either
                    // way, paging stops after an empty or failed page.
                    if (ToRetrunContactList != null && ToRetrunContactList.Count == 0) {
                        NextPage = false;
                    }
                }
                return ToRetrunContactList;
            }

            public override bool HasNextPage() {
                return NextPage;
            }

            public override bool Initialize(ProviderQuery ProviderQuery) {
                // Entries are asked for in ascending order of last modification, so paging by
                // StartIndex walks from the oldest change to the newest.
                ContactQueryObj = new ContactsQuery(ContactsQuery.CreateContactsUri(UserEmailID)) {
                    OrderBy = "lastmodified",
                    SortOrder = "ascending",
                    NumberToRetrieve = ProviderQuery.PageSize,
                    StartIndex = StartIndex
                };
                // From and To, when given, become the feed's UTC date bounds; either one may be
                // left open.
                if (ProviderQuery.From != null)
                    ContactQueryObj.StartDate = ProviderQuery.From.Value.ToUniversalTime();
                if (ProviderQuery.To != null)
                    ContactQueryObj.EndDate = ProviderQuery.To.Value.ToUniversalTime();
                // On a fresh iterator this is always true.
                return NextPage;
            }

            public override bool RefreshToken() {
                if (base.RefreshToken()) {
                    // The iterator reads through the provider's ContactRequestObj, so after its
                    // own refresh it rebuilds that request too.
                    Context.PrepareContactsRequest();
                    return true;
                }
                return false;
            }



            #endregion
        }

        /// <summary>
        /// Pages through the user's contact groups with the same StartIndex scheme as
        /// ContactIterator.
        /// </summary>
        public class FolderIterator : BasePageIterator<FolderItem> {
            ContactsQuery FolderQueryObj;
            public int StartIndex = 1;
            public bool NextFldPage = true;
            ContactProvider Context = null;
            public FolderIterator(ContactProvider contactProvider) {
                Context = contactProvider;
                this.UserEmailID = contactProvider.UserEmailID;
                this.Authenticator = contactProvider.Authenticator;
            }

            #region Page Iterator Implementation

            public override List<FolderItem> GetPageData() {

                Feed<Group> objContactsFeed = null;
                List<FolderItem> ToReturnFolderItemList = new List<FolderItem>();
                try {

                    ToReturnFolderItemList = GoogleHelper.InvokeApiCall(() => {
                        objContactsFeed = Context.ContactRequestObj.Get<Group>(FolderQueryObj);

                        // Groups are treated as a flat list: each becomes a Contacts folder under
                        // "ROOT", with its title used as both path and name.
                        return objContactsFeed.Entries.Select(contactgroup => new FolderItem(UserEmailID, contactgroup) {
                            ItemID = contactgroup.Id,
                            Path = contactgroup.Title,
                            ItemName = contactgroup.Title,
                            FolderType = FolderType.Contacts,
                            ParentItemID = "ROOT",
                        }).ToList();

                    }, this);
                    // Advances the offset by the count just returned, as ContactIterator does for
                    // contacts.
                    FolderQueryObj.StartIndex = FolderQueryObj.StartIndex + ToReturnFolderItemList.Count();
                    if (objContactsFeed.Entries.Count() <= 0) {
                        NextFldPage = false;
                    }


                } catch (Exception ex) {
                    // Every error is rethrown, so a failed page is not taken for the end of the
                    // groups; the finally block still ends paging.
                    throw new ProviderException("Error getting contact folder iterator", new Error(ErrorCode.Generic_Error_Code, ex));
                } finally {
                    if (ToReturnFolderItemList != null && ToReturnFolderItemList.Count == 0) {
                        NextFldPage = false;
                    }
                }
                return ToReturnFolderItemList;
            }

            public override bool HasNextPage() {
                return NextFldPage;
            }


            public override bool Initialize(ProviderQuery ProviderQuery) {
                try {
                    // The groups feed URI is queried through a ContactsQuery, with the same
                    // ordering and page size as the contact query.
                    FolderQueryObj = new ContactsQuery(GroupsQuery.CreateGroupsUri(UserEmailID)) {
                        OrderBy = "lastmodified",
                        SortOrder = "ascending",
                        NumberToRetrieve = ProviderQuery.PageSize,
                        StartIndex = StartIndex
                    };
                    // FolderQueryObj was just assigned, so this returns true unless the
                    // constructor threw.
                    return FolderQueryObj != null;
                } catch (Exception ex) {
                    throw new ProviderException("Error Initialize contact provider", new Error(ErrorCode.Generic_Error_Code, ex));
                }
            }


            public override bool RefreshToken() {
                // Refreshes through the provider, which rebuilds the shared request after a
                // successful refresh.
                return Context.RefreshToken();
            }



            #endregion
        }


        public override ContactItem Write(ContactItem Item) {
            // The cast throws if Item.Item is not a Contact, and happens before the try, so that
            // exception is not wrapped as a ProviderException.
            Contact SourceContact = (Contact)Item.Item;
            ContactItem ToReturnContactItem = null;
            try {
                // Validation runs before any API call, so an item it rejects creates nothing.
                ValidateWriteItem(Item);
                //#### Make Request for Create
                Uri feedUri = GoogleHelper.InvokeApiCall(() => new Uri(ContactsQuery.CreateContactsUri("default")), this);
                Contact DestinationContact = GoogleHelper.InvokeApiCall(() => ContactRequestObj.Insert<Contact>(feedUri, SourceContact), this);

                // The photo can only be set once the contact exists, so it is uploaded to the
                // contact the insert returned.
                if (Item.Photobytes != null) {
                    Stream photoStream = null;
                    GoogleHelper.InvokeApiCall(() => {
                        photoStream = new MemoryStream(Item.Photobytes);
                        ContactRequestObj.SetPhoto(DestinationContact, photoStream);
                        photoStream.Close();
                        return true;
                    }, this);
                }

                if (DestinationContact != null) {
                    // The result takes its ID and name from the created contact, but keeps the
                    // source item's time and path.
                    ToReturnContactItem = new ContactItem(UserEmailID, DestinationContact) {
                        ItemID = DestinationContact.Id,
                        ItemName = DestinationContact.Title,
                        ItemDateTime = Item.ItemDateTime,
                        Path = Item.Path,
                        ParentItemID = DestinationContact.GroupMembership?.Count > 0 ? DestinationContact.GroupMembership[DestinationContact.GroupMembership.Count - 1].HRef : null
                    };
                }
            } catch (Exception ex) {
                throw new ProviderException("Error writing contact", new Error(ErrorCode.Generic_Error_Code, ex));
            }
            return ToReturnContactItem;
        }

        public override IProvider<ContactItem> Initialize() {
            try {
                // Base initialization runs first, then the request is built from Authenticator's
                // credential.
                base.Initialize();
                PrepareContactsRequest();
            } catch (Exception ex) {
                throw new ProviderException("Error initialize contact provider", new Error(ErrorCode.Generic_Error_Code, ex));
            }
            return this;
        }

        #region PUBLIC METHODS
        /// <summary>
        /// Request an access token for the service account credential
        /// Prepare a new ContactsRequest with RequestSettings holding that token
        /// </summary>
        public void PrepareContactsRequest() {

            RequestSettings rs = null;
            // The token is fetched synchronously by waiting on the request; the token read on the
            // next line depends on this request having finished.
            ((ServiceAccountCredential)Authenticator.Credential).RequestAccessTokenAsync(CancellationToken.None).Wait();
            // Prepare a RequestSettings object
            rs = new RequestSettings(Authenticator.AuthenticationConfig.ApplicationName, ((ServiceAccountCredential)(Authenticator.Credential)).Token.AccessToken);

            // Pass the RequestSettings to the ContactsRequest
            ContactRequestObj = new ContactsRequest(rs);

        }

        public override FolderItem ReadFolder(ProviderSelect ProviderSelect) {
            try {
                Uri GroupURI = new Uri(ProviderSelect.ItemID.Replace("http:", "https:"));
                Group SourceGroup = GoogleHelper.InvokeApiCall(() => ContactRequestObj.Retrieve<Group>(GroupURI), this);
                return new FolderItem(UserEmailID, SourceGroup) {
                    ItemID = SourceGroup.Id,
                    Path = SourceGroup.Title,
                    ItemName = SourceGroup.Title,
                    FolderType = FolderType.Contacts,
                    ParentItemID = "ROOT",
                };
            } catch (Exception ex) { throw new ProviderException("Error reading contact folder", new Error(ErrorCode.Generic_Error_Code, ex)); }
        }

        public override IPageIterator<FolderItem> ReadFolder(ProviderQuery ProviderQuery) {
            FolderIterator FlrIterator = new FolderIterator(this);
            // Initialize builds the groups query, so the returned iterator is ready for
            // GetPageData.
            FlrIterator.Initialize(ProviderQuery);
            return FlrIterator;
        }

        public override FolderItem WriteFolder(FolderItem Item) {
            Group DestinationGroup = null;
            FolderItem ToReturnFolderItem = null;
            try {
                Group SourceGroup = (Group)Item.Item;

                // Destination groups are loaded once and cached for the provider's lifetime; groups
                // created here are added to it. An empty cache is loaded again on every call.
                if (DestinationFolders == null || DestinationFolders.Count == 0) {
                    DestinationFolders = new List<FolderItem>();
                    // Loads every existing group, 500 per page; the do-while always fetches at
                    // least one page.
                    var pageIterator = ReadFolder(new ProviderQuery() { PageSize = 500 });
                    do {
                        DestinationFolders.AddRange(pageIterator.GetPageData());
                    } while (pageIterator.HasNextPage());
                }
                // Duplicates are matched only by exact, case-sensitive title, so "Family" and
                // "family" count as different groups.
                var DuplicateFolder = DestinationFolders.Where(item => item.Path == SourceGroup.Title).FirstOrDefault();
                if (DuplicateFolder == null) {
                    // Creates the group only when no group with that title exists; the new group
                    // is added to the cache so a later call with the same title reuses it.
                    DestinationGroup = GoogleHelper.InvokeApiCall(() => ContactRequestObj.Insert<Group>(new Uri("https://www.google.com/m8/feeds/groups/default/full"), SourceGroup), this);
                    if (DestinationGroup != null) { DestinationFolders.Add(new FolderItem(UserEmailID, DestinationGroup) { ItemID = DestinationGroup.Id, Path = DestinationGroup.Title }); }
                } else { DestinationGroup = (Group)DuplicateFolder.Item;}
                // Returns null when the insert gave back no group.
                if (DestinationGroup == null) { return null; }
                // The result carries ID, name, type and the source time, but no path or parent ID.
                ToReturnFolderItem = new FolderItem(UserEmailID, DestinationGroup) {
                    ItemID = DestinationGroup?.Id,
                    ItemName = DestinationGroup != null ? DestinationGroup.Title : null,
                    FolderType = FolderType.Contacts,
                    ItemDateTime = Item.ItemDateTime,
                };
            } catch (Exception ex) { throw new ProviderException("Error writing contact folder", new Error(ErrorCode.Generic_Error_Code, ex)); }

            return ToReturnFolderItem;
        }
        #endregion
    }
}
