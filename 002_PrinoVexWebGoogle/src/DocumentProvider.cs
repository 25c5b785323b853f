/*
 * Reads and writes Google Drive items through the Drive v3 client: document and folder metadata,
 * file content, and sharing permissions. Initialize builds the DriveService that every other
 * method and both nested iterators use, so it has to run first. Reads return DocumentItem or
 * FolderItem objects filled from Drive metadata, and the iterators page through folder or document
 * listings. Write creates a file in one of two ways: with its full content, or as metadata only,
 * in which case it opens a resumable upload session whose URL goes on the returned item.
 * WriteChunk then sends byte ranges to that URL, while ReadChunk downloads ranges, exports
 * Google-native documents, or falls back to a whole-file download. Most Drive calls go through
 * GoogleHelper.InvokeApiCall, and failures are rethrown as ProviderException, except permission
 * steps, which collect their errors as warnings.
 */
namespace PrinoVex.Web.Google
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Linq;
    using PrinoVex.Web.Common;
    using global::Google.Apis.Http;
    using global::Google.Apis.Discovery;
    using global::Google.Apis.Drive.v3;
    using global::Google.Apis.Drive.v3.Data;
    using global::Google.Apis.Util;
    using System.IO;
    using global::Google.Apis.Services;
    using File = global::Google.Apis.Drive.v3.Data.File;

    /// <summary>
    /// UserEmailID, Authenticator and ProviderUserContext are not declared in this class and come
    /// from the GoogleBaseProvider base; the nested iterators copy the first two from the provider
    /// they are given.
    /// </summary>
    public class DocumentProvider : GoogleBaseProvider<DocumentItem>, IDocumentProvider<DocumentItem>
    {
        #region Variables
        /// <summary>
        /// Drive field mask used for get, create and update responses. It includes permissions, so
        /// a file returned by create comes back with its permission list, which the permission sync
        /// after a write depends on. ReadFolder writes a merged value back into this field, so
        /// later calls on the same instance use whatever it last held.
        /// </summary>
        private string DefaultSelectFields;

        /// <summary>
        /// Export targets that GetDocumentExportMimeType produces for Google-native types.
        /// ReadChunk checks an item's MimeType against this list to decide whether to fetch content
        /// through Files.Export rather than a plain media download.
        /// </summary>
        private string[] ExportFormatSupported;

        /// <summary>
        /// Null until Initialize runs. It is public so that the nested iterators can reach it
        /// through their Context.
        /// </summary>
        public DriveService DriveServiceObj;
        #endregion Variables

        #region Constructor
        /// <summary>
        /// Only the two fields are set here; no Drive client exists until Initialize is called.
        /// </summary>
        public DocumentProvider()
        {
            this.DefaultSelectFields = "parents,id,name,driveId,mimeType,description,starred,createdTime,modifiedTime,originalFilename,folderColorRgb,webContentLink,webViewLink,permissions,fullFileExtension,fileExtension,md5Checksum,size";
            this.ExportFormatSupported = new string[]
            {
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                "application/vnd.google-apps.script+json",
                "image/jpeg"
            };
        }
        #endregion Constructor

        #region Public Methods

        #region Document Provider Method

        /// <summary>
        /// Fetches one file's metadata by ItemID, using the caller's select fields merged with
        /// DefaultSelectFields by GetSelectFields. The result is marked IsPartialData because it
        /// carries no content. MimeType is replaced by its export format, so a Google spreadsheet
        /// comes back with the xlsx type, which later lets ReadChunk choose the export path. A
        /// missing size becomes 0, missing times become DateTime.MinValue, and ParentItemID is the
        /// first parent only, or null when Parents is null.
        /// </summary>
        public override DocumentItem Read(ProviderSelect ProviderSelect)
        {
            try
            {
                FilesResource.GetRequest getRequest = null;
                File sourceFile = null;
                getRequest = this.DriveServiceObj.Files.Get(ProviderSelect.ItemID);
                getRequest.Fields = ProviderSelect.GetSelectFields(DefaultSelectFields);
                // Any failure of the get, including one raised inside InvokeApiCall, lands in the
                // catch below and is rethrown as a ProviderException with GeneralError.
                sourceFile = GoogleHelper.InvokeApiCall(() =>
                    {
                        return getRequest.Execute();
                    }, this);

                // Transform all values
                DocumentItem documentItem = new DocumentItem(this.UserEmailID, sourceFile)
                                    {
                                        ItemID = sourceFile.Id,
                                        SizeEstimate = sourceFile.Size ?? 0,
                                        ItemName = sourceFile.Name,
                                        ParentItemID = sourceFile.Parents?[0],
                                        ItemDateTime = sourceFile.ModifiedTime ?? DateTime.MinValue,
                                        ItemCreatedDateTime = sourceFile.CreatedTime ?? DateTime.MinValue,
                                        WebContentLink = sourceFile.WebContentLink,
                                        WebViewLink = sourceFile.WebViewLink,
                                        MimeType = GetDocumentExportMimeType(sourceFile.MimeType),
                                        IsPartialData = true,
                                    };
                return documentItem;
            }
            catch (Exception e)
            {
                throw new ProviderException("Error reading document", new Error(ErrorCode.GeneralError, e));
            }
        }

        /// <summary>
        /// Loads a whole file into memory. When MimeType is given, the file is exported in that
        /// format, for example a Google document exported as docx. When MimeType is null or empty,
        /// the stored bytes are downloaded through a media get.
        /// </summary>
        public byte[] ReadSamllFileData(string DocumentID, string MimeType)
        {
            try
            {
                byte[] FileData = null;
                // let's see if the file is a google doc
                if (!string.IsNullOrEmpty(MimeType))
                {
                    using (MemoryStream downloadStrem = new MemoryStream())
                    {
                        // Building the export request and running its download are wrapped
                        // separately, so each step gets InvokeApiCall's handling on its own.
                        var f_request = GoogleHelper.InvokeApiCall(() =>
                        {
                            return this.DriveServiceObj.Files.Export(DocumentID, MimeType);
                        }, this);
                        var progress = GoogleHelper.InvokeApiCall(() =>
                        {
                            return f_request.DownloadWithStatus(downloadStrem);
                        }, this);
                        // A failed download is reported in the status, not thrown.
                        if (progress.Exception != null) throw progress.Exception;
                        // ToArray returns the whole buffer whatever the stream's position, so the
                        // bytes are taken before the stream is closed.
                        FileData = downloadStrem.ToArray();
                        downloadStrem.Flush();
                        downloadStrem.Close();

                    }
                }
                else
                {
                    // With no target format, a plain get request is used to download the file's
                    // stored content.
                    FilesResource.GetRequest getReq = this.DriveServiceObj.Files.Get(DocumentID);

                    using (MemoryStream downloadStrem = new MemoryStream())
                    {
                        var progress = GoogleHelper.InvokeApiCall(() =>
                        {
                            return getReq.DownloadWithStatus(downloadStrem);
                        }, this);
                        if (progress.Exception != null) throw progress.Exception;

                        FileData = downloadStrem.ToArray();
                        downloadStrem.Flush();
                        downloadStrem.Close();
                        getReq = null;
                    }
                }

                return FileData;
            }
            catch (Exception e)
            {
                throw new ProviderException("Error reading small file", new Error(ErrorCode.GeneralError, e));
            }
        }

        /// <summary>
        /// The iterator is initialized here, so errors in building the query are raised by this
        /// call; no page is fetched until the caller asks for page data.
        /// </summary>
        public override IPageIterator<DocumentItem> Read(ProviderQuery ProviderQuery)
        {
            // Create Iterator object
            DocumentIterator docPageIterator = new DocumentIterator(this);
            // Initialize iterator with provider query
            docPageIterator.Initialize(ProviderQuery);

            // return it to the caller method
            return docPageIterator;
        }

        /// <summary>
        /// Method to write document
        /// </summary>
        public override DocumentItem Write(DocumentItem Item)
        {
            // Declared outside the try so that the finally block can clear it on every exit.
            FilesResource.CreateRequest fileCreateRequest = null;
            try
            {
                // When the item already has an ID and is not a new version, the existing Drive
                // file with that ID is deleted before a new one is created. This delete is called
                // directly rather than through InvokeApiCall, and any failure is ignored so the
                // write goes on.
                if (Item.ItemID != null && !Item.IsNewVersion)
                {
                    try
                    {
                        this.DriveServiceObj.Files.Delete(Item.ItemID).Execute();
                    }
                    catch (Exception) { }
                }
                DocumentItem returnDocumentItem = null;

                // Item.Item must hold a Drive File. A different type makes the cast throw, which
                // the outer catch wraps like any other failure.
                File destinationDocument = (File)Item.Item;
                // Validation runs only after the delete above has already been attempted.
                this.ValidateWriteItem(Item);
                // Remove permission from destination
                List<global::Google.Apis.Drive.v3.Data.Permission> sourcePermissionList = destinationDocument.Permissions == null ? null : destinationDocument.Permissions.ToList();
                destinationDocument.Permissions = null;
                // Assign name
                destinationDocument.Name = Item.ItemName;
                // Partial data means only metadata is created now and the content follows through
                // WriteChunk. For a new version no file is created; the File in Item.Item is used
                // as is, and its Id names the target of the upload session opened below.
                if (Item.IsPartialData)
                {
                    if (!Item.IsNewVersion)
                    {
                        fileCreateRequest = this.DriveServiceObj.Files.Create(destinationDocument);
                        fileCreateRequest.Fields = this.DefaultSelectFields;
                        // Without a DriveId the file goes to the user's own drive and default
                        // visibility is ignored. With a DriveId, SupportsAllDrives is set so that
                        // the request is accepted for a shared drive.
                        if (string.IsNullOrEmpty(destinationDocument.DriveId))
                        {
                            fileCreateRequest.IgnoreDefaultVisibility = true;
                        }
                        else
                        {
                            fileCreateRequest.SupportsAllDrives = true;
                        }
                        destinationDocument = GoogleHelper.InvokeApiCall(() =>
                        {
                            return fileCreateRequest.Execute();
                        }, this);
                    }

                }
                else
                {
                    // Full-data path: the whole of Item.FileData is uploaded together with the
                    // metadata in a single media create.
                    FilesResource.CreateMediaUpload request = null;
                    // A MimeType on the item overrides the one on the File and is also sent as the
                    // content type of the upload.
                    if (Item.MimeType != null)
                    {
                        destinationDocument.MimeType = Item.MimeType;
                    }
                    // A new version with full data uploads nothing here; the returned item is
                    // still built from Item.Item.
                    if (!Item.IsNewVersion)
                    {
                        // The stream wraps Item.FileData directly. A null FileData makes this
                        // constructor throw, which is wrapped by the outer catch.
                        System.IO.Stream streamObj = new System.IO.MemoryStream(Item.FileData);
                        request = DriveServiceObj.Files.Create(destinationDocument, streamObj, destinationDocument.MimeType);
                        request.Fields = this.DefaultSelectFields;
                        if (string.IsNullOrEmpty(destinationDocument.DriveId))
                        {
                            request.IgnoreDefaultVisibility = true;
                        }
                        else
                        {
                            request.SupportsAllDrives = true;
                        }
                        // Upload reports failure in the progress object rather than by throwing. A
                        // closed-connection inner exception is rethrown as it is, and any other
                        // failure is wrapped in a ProviderException. On success, ResponseBody is
                        // the created file with the DefaultSelectFields set filled in.
                        destinationDocument = GoogleHelper.InvokeApiCall(() =>
                        {
                            var progress = request.Upload();
                            if (progress.Exception != null)
                            {
                                if (progress.Exception.InnerException != null &&
                                    progress.Exception.InnerException.Message.Contains("The underlying connection was closed"))
                                {
                                    throw progress.Exception.InnerException;
                                }
                                throw new ProviderException("Error writing document", new Error(ErrorCode.GeneralError, progress.Exception));
                            }
                            destinationDocument = request.ResponseBody;
                            return destinationDocument;
                        }, this);
                        streamObj.Close();
                        streamObj = null;
                    }
                }
                // Both lists stay null when the permission sync is skipped.
                List<Error> permissionRemoveError = null;
                List<Error> permissionAddError = null;
                // Permissions are synced only when a new file was created and the user context
                // asks for permission migration. Removal runs before addition, and both work
                // against the permission list that the create call returned.
                if (!Item.IsNewVersion && this.ProviderUserContext != null && this.ProviderUserContext.IsMigratePermission)
                {
                    this.ManageRemovePermission(ref destinationDocument, sourcePermissionList, out permissionRemoveError);
                    this.ManageAddPermissions(ref destinationDocument, sourcePermissionList, out permissionAddError);
                }
                // IDs, links and parent come from the Drive response, while Path and both dates
                // are copied from the input item. IsEOF is true after a full upload and false when
                // content is still to come through chunks.
                returnDocumentItem = new DocumentItem(this.UserEmailID, destinationDocument)
                {
                    ItemID = destinationDocument.Id,
                    WebViewLink = destinationDocument.WebViewLink,
                    WebContentLink = destinationDocument.WebContentLink,
                    ParentItemID = destinationDocument.Parents?[0],
                    ItemName = destinationDocument.Name,
                    IsEOF = !Item.IsPartialData,
                    Path = Item.Path,
                    ItemDateTime = Item.ItemDateTime,
                    ItemCreatedDateTime = Item.ItemCreatedDateTime
                };

                // Permission errors do not fail the write; they are attached to the returned item
                // as warnings.
                Helper.AddWarningErrortoItem(returnDocumentItem, permissionRemoveError);
                Helper.AddWarningErrortoItem(returnDocumentItem, permissionAddError);
                // For partial data a resumable upload session is opened for the file just created,
                // or for Item.Item when this is a new version. The request URL is built from the
                // upload base and the file ID, and for a shared drive a supportsAllDrives
                // parameter is appended with an ampersand.
                if (Item.IsPartialData)
                {
                    string RequestUri = GoogleHelper.CreateChunkURL(GoogleConstant.UPLOAD_URL, destinationDocument.Id);
                    if (!string.IsNullOrEmpty(destinationDocument.DriveId))
                    {
                        RequestUri += "&supportsAllDrives=true";
                    }
                    returnDocumentItem.ChunkUploadURL = InitiateResumeRequest(RequestUri);
                    // An empty or whitespace URL leads to one more InitiateResumeRequest after a
                    // 1500 to 1999 ms wait. Since that method itself makes up to three attempts,
                    // this can mean up to six PATCH requests, and the URL may still come back
                    // null, in which case it is returned as is.
                    if (string.IsNullOrEmpty(returnDocumentItem.ChunkUploadURL) || string.IsNullOrWhiteSpace(returnDocumentItem.ChunkUploadURL))
                    {
                        System.Threading.Thread.Sleep(new Random().Next(1500, 2000));
                        returnDocumentItem.ChunkUploadURL = InitiateResumeRequest(RequestUri);
                    }
                }

                return returnDocumentItem;
            }
            catch (Exception e)
            {
                // Every failure, including a ProviderException raised by an inner call, is wrapped
                // again in a new ProviderException with GeneralError.
                throw new ProviderException("Error writing document", new Error(ErrorCode.GeneralError, e));
            }
            finally
            {
                fileCreateRequest = null;
            }
        }

        /// <summary>
        /// Changes only the role and expiration of an existing permission on the destination file,
        /// found by PermissionID; type and email are not sent, so they cannot change here. Failures
        /// are returned as an Error instead of thrown, so one failing permission does not stop the
        /// caller's loop. The method returns null on success.
        /// </summary>
        private Error UpdatePermission(ref File DestinationFile, global::Google.Apis.Drive.v3.Data.Permission updatedPermission, string PermissionID)
        {
            try
            {
                var PermissionCreateRequest = this.DriveServiceObj.Permissions.Update(new global::Google.Apis.Drive.v3.Data.Permission()
                {
                    Role = updatedPermission.Role,
                    ExpirationTime = updatedPermission.ExpirationTime,
                    ExpirationTimeRaw = updatedPermission.ExpirationTimeRaw
                }, DestinationFile.Id, PermissionID);
                GoogleHelper.InvokeApiCall(() =>
                {
                    return PermissionCreateRequest.Execute();
                }, this);
            }
            catch (Exception e)
            {
                return new Error(ErrorCode.GeneralError, new ProviderException("Error updating document permissions", new Error(ErrorCode.GeneralError, e)));
            }
            return null;
        }

        /// <summary>
        /// Walks the permissions that Drive returned for the new file and deletes each non-owner
        /// entry that has no counterpart in the source list. Domain and anyone entries are matched
        /// by type alone, ignoring role; user and group entries are matched by email address; any
        /// other type is left in place. Example: the destination has anyone-reader and user x, and
        /// the source has only user x, so the anyone entry is removed.
        /// </summary>
        private void ManageRemovePermission(ref File DestinationFile, List<global::Google.Apis.Drive.v3.Data.Permission> SourcePermissionList, out List<Error> Errorlist)
        {
            // Assigned first, so the caller always gets a list; it is empty when nothing failed.
            Errorlist = new List<Error>();
            try
            {
                if (DestinationFile.Permissions != null && DestinationFile.Permissions.Count > 0)
                {
                    Error errorobj = null;

                    foreach (var destpermissionObj in DestinationFile.Permissions)
                    {
                        errorobj = null;
                        if (destpermissionObj.Role != "owner")
                        {
                            if (SourcePermissionList != null)
                            {
                                switch (destpermissionObj.Type)
                                {
                                    case "domain":
                                        if (SourcePermissionList.Where(p => p.Type == "domain").FirstOrDefault() == null)
                                        {
                                            // remove data
                                            errorobj = RemovePermission(ref DestinationFile, destpermissionObj);
                                        }
                                        break;
                                    case "anyone":
                                        if (SourcePermissionList.Where(p => p.Type == "anyone").FirstOrDefault() == null)
                                        {
                                            // remove data
                                            errorobj = RemovePermission(ref DestinationFile, destpermissionObj);
                                        }
                                        break;
                                    case "user":
                                    case "group":
                                        if (SourcePermissionList.Where(p => p.EmailAddress == destpermissionObj.EmailAddress).FirstOrDefault() == null)
                                        {
                                            // remove data
                                            errorobj = RemovePermission(ref DestinationFile, destpermissionObj);
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                // With no source permissions, every non-owner permission is
                                // removed.
                                errorobj = RemovePermission(ref DestinationFile, destpermissionObj);
                            }
                            // Only failed deletes are recorded; a skipped or successful entry
                            // leaves errorobj null.
                            if (errorobj != null)
                            {
                                Errorlist.Add(errorobj);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception outside the per-permission calls, such as one raised while
                // enumerating, ends the loop and is recorded as a single error.
                Errorlist.Add(new Error(ErrorCode.GeneralError, new ProviderException("Error ManageRemovePermission document permission", new Error(ErrorCode.GeneralError, ex))));
            }
        }

        /// <summary>
        /// Walks the source permissions, skipping owners, and looks up each one's counterpart on
        /// the destination the same way removal does. A missing counterpart is added; one whose
        /// role or raw expiration string differs is updated. Example: source user y is a writer and
        /// the destination has y as a reader, so UpdatePermission sets writer. Nothing happens
        /// unless both lists are non-null.
        /// </summary>
        private void ManageAddPermissions(ref File DestinationFile, List<global::Google.Apis.Drive.v3.Data.Permission> SourcePermissionList, out List<Error> Errorlist)
        {
            Errorlist = new List<Error>();
            try
            {
                Error errorobj = null;
                // The destination list is not refreshed after removals. That does not affect the
                // lookup, because an entry is removed only when it has no source counterpart, so
                // this loop never searches for it.
                if (SourcePermissionList != null && DestinationFile.Permissions != null)
                {
                    global::Google.Apis.Drive.v3.Data.Permission destinationPermission = null;
                    foreach (var permission in SourcePermissionList)
                    {
                        errorobj = null;
                        if (permission.Role != "owner")
                        {
                            destinationPermission = null;
                            switch (permission.Type)
                            {
                                case "domain":
                                    destinationPermission = DestinationFile.Permissions.Where(p => p.Type == "domain").FirstOrDefault();
                                    if (destinationPermission == null)
                                    {
                                        errorobj = AddPermission(ref DestinationFile, permission);
                                    }
                                    else if (destinationPermission.Role != permission.Role || destinationPermission.ExpirationTimeRaw != permission.ExpirationTimeRaw)
                                    {
                                        errorobj = UpdatePermission(ref DestinationFile, permission, destinationPermission.Id);
                                    }
                                    break;
                                case "anyone":
                                    destinationPermission = DestinationFile.Permissions.Where(p => p.Type == "anyone").FirstOrDefault();
                                    if (destinationPermission == null)
                                    {
                                        errorobj = AddPermission(ref DestinationFile, permission);
                                    }
                                    else if (destinationPermission.Role != permission.Role || destinationPermission.ExpirationTimeRaw != permission.ExpirationTimeRaw)
                                    {
                                        errorobj = UpdatePermission(ref DestinationFile, permission, destinationPermission.Id);
                                    }
                                    break;
                                case "user":
                                case "group":
                                    destinationPermission = DestinationFile.Permissions.Where(p => p.EmailAddress == permission.EmailAddress).FirstOrDefault();
                                    if (destinationPermission == null)
                                    {
                                        errorobj = AddPermission(ref DestinationFile, permission);
                                    }
                                    else if (destinationPermission.Role != permission.Role || destinationPermission.ExpirationTimeRaw != permission.ExpirationTimeRaw)
                                    {
                                        errorobj = UpdatePermission(ref DestinationFile, permission, destinationPermission.Id);
                                    }
                                    break;
                            }
                            if (errorobj != null)
                            {
                                Errorlist.Add(errorobj);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Errorlist.Add(new Error(ErrorCode.GeneralError, new ProviderException("Error ManageAddPermissions document permission", new Error(ErrorCode.GeneralError, ex))));
            }
        }

        /// <summary>
        /// Creates a copy of the source permission on the destination file. SendNotificationEmail
        /// is turned off, so grantees receive no mail. The method returns null on success or an
        /// Error on failure, never throwing, and callers pass it only non-owner permissions.
        /// </summary>
        private Error AddPermission(ref File DestinationFile, global::Google.Apis.Drive.v3.Data.Permission Permission)
        {
            try
            {
                var PermissionCreateRequest = this.DriveServiceObj.Permissions.Create(new global::Google.Apis.Drive.v3.Data.Permission()
                {
                    Type = Permission.Type,
                    EmailAddress = Permission.EmailAddress,
                    Role = Permission.Role,
                    Domain = Permission.Domain,
                    AllowFileDiscovery = Permission.AllowFileDiscovery,
                    Deleted = Permission.Deleted,
                    ExpirationTime = Permission.ExpirationTime,
                    ExpirationTimeRaw = Permission.ExpirationTimeRaw,
                    Kind = Permission.Kind
                }, DestinationFile.Id);
                PermissionCreateRequest.SendNotificationEmail = false;
                GoogleHelper.InvokeApiCall(() =>
                {
                    return PermissionCreateRequest.Execute();
                }, this);
                return null;
            }
            catch (Exception e)
            {
                return new Error(ErrorCode.GeneralError, new ProviderException("Error Adding document permissions", new Error(ErrorCode.GeneralError, e)));
            }
        }

        private Error RemovePermission(ref File DestinationFile, global::Google.Apis.Drive.v3.Data.Permission Permission)
        {
            try
            {
                // Owner entries are never deleted, even when a caller passes one.
                if (Permission.Role == "owner") return null;
                // The delete targets the permission by the ID it has on the destination file.
                var DeleteRequest = this.DriveServiceObj.Permissions.Delete(DestinationFile.Id, Permission.Id);
                GoogleHelper.InvokeApiCall(() =>
                { 
                    return DeleteRequest.Execute();
                }, this);
            }
            catch (Exception e)
            {
                return new Error(ErrorCode.GeneralError, new ProviderException("Error getting user page data", new Error(ErrorCode.GeneralError, e)));
            }
            return null;
        }

        /// <summary>
        /// Delegates directly to the authenticator's token refresh and returns its result.
        /// </summary>
        private bool ReAuthenticateService()
        {
            return Authenticator.RefreshToken();
        }

        /// <summary>
        /// Opens a resumable upload session with an empty PATCH and returns the session URL from
        /// the Location header. It makes up to three attempts, about 320 to 400 ms apart, and
        /// returns null if no attempt gives a URL; if the last attempt throws, that is thrown.
        /// </summary>
        private string InitiateResumeRequest(string p_RequestUri)
        {
            try
            {
                // Counts down attempts; the catch below uses it to tell the last attempt from
                // earlier ones.
                int RetryCount = 3;
                string UploadUrl = null;
                do
                {
                    try
                    {
                        UploadUrl = GoogleHelper.InvokeApiCall(() =>
                        {
                            HttpWebRequest http_Request = null;
                            http_Request = (HttpWebRequest)System.Net.HttpWebRequest.Create(p_RequestUri);
                            // The bearer header is built by hand from the constant prefix and the
                            // current token, because this request bypasses the Drive client.
                            http_Request.Headers["Authorization"] = GoogleConstant.AUTHENTICATOR_TYPE + this.Authenticator.Token;
                            http_Request.Method = GoogleConstant.PATCH;
                            // The request stream is opened and closed without writing anything, so
                            // the PATCH goes out with an empty body.
                            using (var stream = http_Request.GetRequestStream())
                            {

                            }
                            using HttpWebResponse resp = (HttpWebResponse)http_Request.GetResponse();
                            // Only a 200 response yields a Location value; any other status
                            // returns null and leads to another attempt.
                            if (resp.StatusCode == HttpStatusCode.OK)
                            {
                                UploadUrl = resp.Headers["Location"].ToString();
                            }

                            return UploadUrl;
                        }, this);

                        if (!string.IsNullOrEmpty(UploadUrl))
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The last attempt's exception is thrown.
                        if (RetryCount <= 1)
                        {
                            throw ex;
                        }
                    }
                    // The sleep runs after every failed attempt, including the last, so a total
                    // failure also waits before returning null.
                    RetryCount--;
                    // Random.Next(20, 100) gives 20 to 99, so the pause lasts 320 to 399 ms.
                    System.Threading.Thread.Sleep(300 + new Random().Next(20, 100));
                }
                while (RetryCount > 0);
                return UploadUrl;
            }
            catch (Exception e)
            {
                // The rethrown last-attempt exception is wrapped once more here.
                throw new ProviderException("Error Initiate Resume Request", new Error(ErrorCode.GeneralError, e));
            }

        }

        /// <summary>
        /// Sets up the same empty-body PATCH as InitiateResumeRequest but returns the request
        /// without reading a response, so the caller must call GetResponse to get the session URL.
        /// </summary>
        private HttpWebRequest InitiateHTTPResumeRequest(string p_RequestUri)
        {
            try
            {
                HttpWebRequest httpRequest = null;
                httpRequest = (HttpWebRequest)System.Net.HttpWebRequest.Create(p_RequestUri);
                httpRequest.Headers["Authorization"] = GoogleConstant.AUTHENTICATOR_TYPE + this.Authenticator.Token;
                httpRequest.Method = GoogleConstant.PATCH;
                using (var stream = GoogleHelper.InvokeApiCall(() =>
                {
                    return httpRequest.GetRequestStream();
                }, this))
                {

                }
                return httpRequest;
            }
            catch (Exception e)
            {
                throw new ProviderException("Error Initiate HTTP Resume Request", new Error(ErrorCode.GeneralError, e));
            }
        }

        /// <summary>
        /// base.Initialize runs first, and the Drive client is then built from the authenticator's
        /// application name and credential. Every read, write and iterator on this provider needs
        /// DriveServiceObj, so this must be called before them. It returns this so that calls can
        /// be chained.
        /// </summary>
        public override IProvider<DocumentItem> Initialize()
        {
            try
            {
                base.Initialize();
                this.DriveServiceObj = new DriveService(new BaseClientService.Initializer()
                {
                    ApplicationName = this.Authenticator.AuthenticationConfig.ApplicationName,
                    HttpClientInitializer = this.Authenticator.Credential,
                });
                return this;
            }
            catch (Exception e)
            {
                throw new ProviderException("Error Initialize document provider", new Error(ErrorCode.GeneralError, e));
            }
        }
        #endregion Document Provider Method

        #region Folder Provider Method

        /// <summary>
        /// Reads one folder's metadata and returns null when ProviderSelect is null or when Drive
        /// returns nothing.
        /// </summary>
        public override FolderItem ReadFolder(ProviderSelect ProviderSelect)
        {
            FilesResource.GetRequest getRequest = null;
            try
            {
                if (ProviderSelect == null) return null;
                FolderItem folder = null;
                // The merged select fields replace the shared DefaultSelectFields, so later Write,
                // WriteFolder and SetDateTimeToFile calls on this instance request the same set.
                this.DefaultSelectFields = ProviderSelect.GetSelectFields(this.DefaultSelectFields);
                File sourceFile = null;
                getRequest = this.DriveServiceObj.Files.Get(ProviderSelect.ItemID);
                getRequest.Fields = DefaultSelectFields;
                if (!string.IsNullOrEmpty(ProviderSelect.ContentType))
                {
                    // ContentType is a comma-separated list of key=value pairs. For
                    // "SupportsAllDrives=true,X=1" this yields true; with no such pair
                    // FirstOrDefault gives false; a value that is not boolean text makes
                    // Convert.ToBoolean throw, and that is wrapped below.
                    getRequest.SupportsAllDrives = ProviderSelect.ContentType?.Split(',').Where(Content => Content.Contains("SupportsAllDrives="))
                        .Select(s => Convert.ToBoolean(s.Split('=')[1])).FirstOrDefault();
                }
                sourceFile = GoogleHelper.InvokeApiCall(() =>
                {
                    return getRequest.Execute();
                }, this);
                if (sourceFile != null)
                {
                    folder = new FolderItem(this.UserEmailID, sourceFile)
                    {
                        ItemID = sourceFile.Id,
                        FolderType = FolderType.Document,
                        IsPartialData = false,
                        IsSharedDriveItem = sourceFile.DriveId != null,
                        ItemCreatedDateTime = sourceFile.CreatedTime ?? DateTime.MinValue,
                        ItemDateTime = sourceFile.ModifiedTime ?? DateTime.MinValue,
                        ParentItemID = sourceFile.Parents?[0],
                        ItemName = sourceFile.Name,
                    };
                    // A folder with no parents is checked against the "root" alias. Only when its
                    // ID equals the root's ID is it flagged as the root folder; any other
                    // parentless folder stays unflagged.
                    if (sourceFile.Parents == null)
                    {
                        File rootDirectory = GoogleHelper.InvokeApiCall(() =>
                        {
                            return this.DriveServiceObj.Files.Get("root").Execute();
                        }, this);

                        if (rootDirectory.Id == sourceFile.Id)
                        {
                            folder.IsRootFolder = true;
                        }
                    }
                }

                return folder;
            }
            catch (Exception e)
            {
                throw new ProviderException("Error reading document folder", new Error(ErrorCode.GeneralError, e));
            }
            finally
            {
                getRequest = null;
            }
        }

        /// <summary>
        /// As with documents, the iterator is initialized before it is returned.
        /// </summary>
        public override IPageIterator<FolderItem> ReadFolder(ProviderQuery ProviderQuery)
        {
            // Create Iterator object
            FolderIterator filesIterator = new FolderIterator(this);
            // Initialize iterator with provider query
            filesIterator.Initialize(ProviderQuery);

            // return it to the caller method
            return filesIterator;
        }

        #region Folder Iterator
        /// <summary>
        /// Lists folders. Unlike DocumentIterator, one GetPageData call drains every page and
        /// returns the folders ordered so that each parent comes before its children.
        /// </summary>
        public class FolderIterator : BasePageIterator<FolderItem>
        {
            #region Variables
            FilesResource.ListRequest f_FileResourceListRequest;

            global::Google.Apis.Drive.v3.Data.FileList FileList = null;

            private DocumentProvider Context;
            #endregion Variables

            #region Constructor

            /// <summary>
            /// Only identity and authenticator are copied here; Initialize must build the list
            /// request before GetPageData is called.
            /// </summary>
            public FolderIterator(DocumentProvider Context)
            {
                this.Context = Context;
                this.UserEmailID = this.Context.UserEmailID;
                this.Authenticator = this.Context.Authenticator;
            }
            #endregion Constructor

            #region Overrided Method
            /// <summary>
            /// Fetches pages until no next-page token remains, collects all folders, and then
            /// reorders them depth-first from their roots.
            /// </summary>
            public override List<FolderItem> GetPageData()
            {
                List<FolderItem> ToRetrunFolderList = new List<FolderItem>();
                try
                {
                    List<FolderItem> lstFolderObj = null;
                    do
                    {
                        // After the first page, the request is advanced with the token from the
                        // previous response.
                        if (FileList != null && HasNextPage())
                        {
                            f_FileResourceListRequest.PageToken = FileList.NextPageToken;
                        }
                        FileList = GoogleHelper.InvokeApiCall(() =>
                        {
                            return f_FileResourceListRequest.Execute();
                        }, this);
                        if (FileList != null)
                        {
                            var docList = FileList.Files;
                            // Folder items are marked partial and typed as document folders, and
                            // only the first parent is kept as ParentItemID.
                            lstFolderObj = docList.Select((folderentry => new FolderItem(this.Context.UserEmailID, folderentry)
                            {
                                ItemID = folderentry.Id,
                                ItemName = folderentry.Name,
                                ParentItemID = folderentry.Parents?[0],
                                ItemCreatedDateTime = folderentry.CreatedTime ?? DateTime.MinValue,
                                ItemDateTime = folderentry.ModifiedTime ?? DateTime.MinValue,
                                IsPartialData = true,
                                FolderType = FolderType.Document
                            })).ToList();
                            ToRetrunFolderList.AddRange(lstFolderObj);
                        }
                    } while (this.HasNextPage());

                    // A root is any folder whose parent is not among the fetched folders, for
                    // example a top-level folder whose parent is the drive root.
                    var RootNodes = ToRetrunFolderList.Where(f => !ToRetrunFolderList.Exists(ff => ff.ItemID == f.ParentItemID));
                    var SequencedFolderList = new List<FolderItem>();
                    // Depth-first order: with A as a root, B and D children of A, and C a child of
                    // B, the result is A, B, C, D. Siblings keep the createdTime order of the
                    // listing.
                    foreach (var rootItem in RootNodes)
                    {
                        SequencedFolderList.Add(rootItem);
                        PrepareChildFolders(rootItem, ToRetrunFolderList, SequencedFolderList);
                    }

                    return SequencedFolderList;
                }
                catch (Exception e)
                {
                   throw new ProviderException("Error getting document folder page data", new Error(ErrorCode.GeneralError, e));
                }
            }

            /// <summary>
            /// True only after a response that carried a next-page token.
            /// </summary>
            public override bool HasNextPage()
            {
                return (FileList != null && FileList.NextPageToken != null);
            }

            /// <summary>
            /// Builds the folder list request: non-trashed folders only, optionally limited to one
            /// shared drive, and combined with the caller's filter.
            /// </summary>
            public override bool Initialize(ProviderQuery ProviderQuery)
            {
                try
                {
                    string SharedDriveID = null;
                    // Default query for folder entries
                    string DefaultQuery = "mimeType = 'application/vnd.google-apps.folder' AND trashed = false";

                    this.f_FileResourceListRequest = this.Context.DriveServiceObj.Files.List();

                    //Set Maximum records to retrieve into one page
                    this.f_FileResourceListRequest.PageSize = ProviderQuery.PageSize;

                    if (!string.IsNullOrEmpty(ProviderQuery.ContentType))
                    {
                        // A "DriveID=abc" entry in the comma-separated ContentType selects shared
                        // drive abc; when the pair is missing, SharedDriveID stays null.
                        SharedDriveID = ProviderQuery.ContentType?.Split(',').Where(Content => Content.Contains("DriveID="))
                                        .Select(Content => Content.Split('=')[1]).FirstOrDefault();
                    }

                    // A shared drive is listed through the drive corpus. Without one, the query is
                    // limited to folders the user owns.
                    if (!string.IsNullOrEmpty(SharedDriveID))
                    {
                   
                        this.f_FileResourceListRequest.IncludeItemsFromAllDrives = true;
                        this.f_FileResourceListRequest.SupportsAllDrives = true;
                        this.f_FileResourceListRequest.Corpora = "drive";
                        this.f_FileResourceListRequest.DriveId = SharedDriveID;
                    }
                    else
                    {
                        DefaultQuery += " AND 'me' in owners";
                    }
                    string Query = "";
                    if (ProviderQuery.Filter != null)
                    {
                        Query = ProviderQuery.GetQuery(ProviderQuery.Filter, FilterType.PreFix);
                    }

                    if (string.IsNullOrEmpty(Query))
                    {
                        Query = DefaultQuery;
                    }
                    else
                    {
                        // With a filter, the result reads "mimeType = folder AND trashed = false
                        // [AND 'me' in owners] AND <filter>".
                        Query = DefaultQuery + " AND " + Query;
                    }
                    this.f_FileResourceListRequest.Q = Query;

                    // Sorting - Sort by creation time.
                    this.f_FileResourceListRequest.OrderBy = "createdTime";

                    // Select the specific files properties
                    this.f_FileResourceListRequest.Fields = ProviderQuery.GetSelectFields("nextPageToken, files(id, name,parents,owners,mimeType,createdTime,modifiedTime)");

                    // The request was just assigned, so this returns true whenever no exception
                    // occurred.
                    return (this.f_FileResourceListRequest != null);
                }
                catch (Exception e)
                {
                    throw new ProviderException("Error Initialize document provider", new Error(ErrorCode.GeneralError, e));
                }
            }

            /// <summary>
            /// Appends every direct child of RootFolder and then recurses into it. Each call scans
            /// the full list, so the work grows with the number of folders times the number of
            /// parents visited.
            /// </summary>
            private static void PrepareChildFolders(FolderItem RootFolder, List<FolderItem> FolderList, List<FolderItem> SequencedFolderList)
            {
                foreach (var f_item in FolderList.Where(f => f.ParentItemID == RootFolder.ItemID).ToList())
                {
                    SequencedFolderList.Add(f_item);
                    PrepareChildFolders(f_item, FolderList, SequencedFolderList);
                }
            }
            #endregion Overrided Method
        }
        #endregion Folder Iterator

        #endregion Folder Provider Method

        #region Document Iterator
        /// <summary>
        /// Lists non-folder documents owned by the user, one Drive page per GetPageData call; the
        /// caller loops while HasNextPage is true.
        /// </summary>
        public class DocumentIterator : BasePageIterator<DocumentItem>
        {
            #region Variables
            /// <summary>
            /// A list-level field mask for this iterator, separate from the provider's own
            /// DefaultSelectFields.
            /// </summary>
            private readonly string DefaultSelectFields = "nextPageToken, files(id,name,parents,owners,mimeType,createdTime,modifiedTime,size)";

            private FilesResource.ListRequest f_FileResourceListRequest;

            private readonly DocumentProvider Context;

            private global::Google.Apis.Drive.v3.Data.FileList FileList = null;

            private ProviderQuery ProviderQuery = null;

            /// <summary>
            /// Keeps From exactly as the caller passed it, before Initialize truncates
            /// ProviderQuery.From to midnight.
            /// </summary>
            private DateTime? providerQueryStartDateTime = null;
            #endregion Variables

            #region Constructor
            public DocumentIterator(DocumentProvider Context)
            {
                this.Context = Context;
                this.UserEmailID = this.Context.UserEmailID;
                this.Authenticator = this.Context.Authenticator;
            }
            #endregion Constructor

            #region Overrided Method
            /// <summary>
            /// Fetches the next page, or the first page when no response has been seen yet, and
            /// maps its non-null entries to partial DocumentItems.
            /// </summary>
            public override List<DocumentItem> GetPageData()
            {
                List<DocumentItem> documentItemList = new List<DocumentItem>();
                try
                {
                    // The previous response's token moves the shared request on to the following
                    // page.
                    if (FileList != null && FileList.NextPageToken != null)
                    {
                        f_FileResourceListRequest.PageToken = FileList.NextPageToken;
                    }

                    FileList = GoogleHelper.InvokeApiCall(() =>
                    {
                        return f_FileResourceListRequest.Execute();
                    }, this);
                    if (FileList != null)
                    {
                        // Null entries in the Files list are filtered out before mapping; a
                        // missing size becomes 0.
                        documentItemList = (from sourceFile in (from file in this.FileList.Files where file != null select file)
                                            select new DocumentItem(this.UserEmailID, sourceFile)
                                            {
                                                ItemID = sourceFile.Id,
                                                SizeEstimate = sourceFile.Size ?? 0,
                                                ItemName = sourceFile.Name,
                                                ParentItemID = sourceFile.Parents?[0],
                                                IsPartialData = true,
                                                ItemDateTime = sourceFile.ModifiedTime ?? DateTime.MinValue,
                                                ItemCreatedDateTime = sourceFile.CreatedTime ?? DateTime.MinValue

                                            }).ToList();
                    }
                    return documentItemList;
                }
                catch (Exception e)
                {
                    throw new ProviderException("Error getting document page data", new Error(ErrorCode.GeneralError, e));
                }
            }

            public override bool HasNextPage()
            {
                return (FileList != null && FileList.NextPageToken != null);
            }

            /// <summary>
            /// Builds the document list request. It changes the caller's ProviderQuery in place:
            /// From, To, the date format and the date field name are overwritten.
            /// </summary>
            public override bool Initialize(ProviderQuery ProviderQuery)
            {
                try
                {
                    this.ProviderQuery = ProviderQuery;
                    this.providerQueryStartDateTime = ProviderQuery.From;

                    this.f_FileResourceListRequest = this.Context.DriveServiceObj.Files.List();
                    //Set Maximum records to retrieve into one page
                    this.f_FileResourceListRequest.PageSize = ProviderQuery.PageSize;

                    // truncate time to midnight to normalize date
                    if (ProviderQuery.From.HasValue)
                    {
                        // From is moved to the start of its day and To to the end of its day, so a
                        // From of 14:35 becomes 00:00:00 and a To of 09:10 becomes 23:59:59 on the
                        // same dates.
                        ProviderQuery.From = new DateTime(
                                ProviderQuery.From.Value.Year,
                                ProviderQuery.From.Value.Month,
                                ProviderQuery.From.Value.Day,
                                0, 0, 0);
                    }
                    if (ProviderQuery.To.HasValue)
                    {
                        ProviderQuery.To = new DateTime(ProviderQuery.To.Value.Year,
                                                        ProviderQuery.To.Value.Month,
                                                        ProviderQuery.To.Value.Day,
                                                        23, 59, 59);
                    }


                    // The format wraps values in backticks. The query that GetQuery builds then
                    // has every backtick replaced with a single quote, so the dates end up quoted.
                    ProviderQuery.DateTimeFormate = "`yyyy-MM-ddTHH:mm:ss`";
                    ProviderQuery.DateFieldName = "modifiedTime";
                    string Query = ProviderQuery.GetQuery(null, FilterType.PreFix);
                    Query = Query?.Replace("`", "'");
                    // The same exclusion clause is used whether or not there is a date query:
                    // folders and the listed Google-native types are skipped, as are trashed items
                    // and items not owned by the user.
                    if (string.IsNullOrEmpty(Query))
                    {
                        Query = "mimeType != 'application/vnd.google-apps.folder' AND " +
                        "mimeType != 'application/vnd.google-apps.form' AND " +
                        "mimeType != 'application/vnd.google-apps.fusiontable' AND " +
                        "mimeType != 'application/vnd.google-apps.map' AND " +
                        "mimeType != 'application/vnd.google-apps.script' AND " +
                        "mimeType != 'application/vnd.google-apps.site' AND " +
                        "mimeType != 'application/vnd.google-apps.appmaker' AND " +
                        "mimeType != 'application/vnd.google-apps.jam' AND " +
                        "trashed = false AND " +
                        "'me' in owners";
                    }
                    else
                    {
                        Query = Query + " AND mimeType != 'application/vnd.google-apps.folder' AND " +
                        "mimeType != 'application/vnd.google-apps.form' AND " +
                        "mimeType != 'application/vnd.google-apps.fusiontable' AND " +
                        "mimeType != 'application/vnd.google-apps.map' AND " +
                        "mimeType != 'application/vnd.google-apps.script' AND " +
                        "mimeType != 'application/vnd.google-apps.site' AND " +
                        "mimeType != 'application/vnd.google-apps.appmaker' AND " +
                        "mimeType != 'application/vnd.google-apps.jam' AND " +
                        "trashed = false AND " +
                        "'me' in owners";
                    }

                    // Results are ordered by recency and the fields come from the caller's select
                    // set merged with this iterator's default.
                    this.f_FileResourceListRequest.Q = Query;

                    // Sorting - Sort by recency (determined by last modified date or last viewed by me date).
                    this.f_FileResourceListRequest.OrderBy = "recency";

                    // Select the specific files properties
                    this.f_FileResourceListRequest.Fields = ProviderQuery.GetSelectFields(this.DefaultSelectFields);

                    // Always true when no exception occurred, since the request was just assigned.
                    return (this.f_FileResourceListRequest != null);
                }
                catch (Exception e)
                {
                    throw new ProviderException("Error Initialize document provider", new Error(ErrorCode.GeneralError, e));
                }
            }
            #endregion Overrided Method

        }
        #endregion Document Iterator

        #region Document Writer

        /// <summary>
        /// Sets only the modified time on a file. If the update fails, the error is returned
        /// through Errorobj and the method returns null.
        /// </summary>
        private File SetDateTimeToFile(string newDestinationDriveID, DateTime modifiedTime, string fileID, out Error Errorobj)
        {
            Errorobj = null;
            // The update body is a fresh File with only ModifiedTime set, so no other metadata on
            // the target is changed.
            File retDestDoc = new File();
            try
            {
                retDestDoc.ModifiedTime = modifiedTime;
                var FileUpdateRequest = this.DriveServiceObj.Files.Update(retDestDoc, fileID);
                // A non-empty drive ID marks the file as being on a shared drive, so
                // SupportsAllDrives is set.
                if (!string.IsNullOrEmpty(newDestinationDriveID))
                {
                    FileUpdateRequest.SupportsAllDrives = true;
                }
                // The shared DefaultSelectFields decides which fields the returned file carries.
                FileUpdateRequest.Fields = DefaultSelectFields;
                retDestDoc = GoogleHelper.InvokeApiCall(() =>
                {
                    return FileUpdateRequest.Execute();
                }, this);
            }
            catch (Exception e)
            {
                Errorobj = new Error(ErrorCode.GeneralError, new ProviderException("Error SetDateTimeToFile", new Error(ErrorCode.GeneralError, e)));
                retDestDoc = null;
            }
            return retDestDoc;
        }

        /// <summary>
        /// Always creates a new folder, with no delete and no new-version handling. Permissions are
        /// synced as in Write, and the new folder's modified time is then re-applied. The cast
        /// below is outside the try, so a non-File Item.Item throws unwrapped.
        /// </summary>
        public override FolderItem WriteFolder(FolderItem Item)
        {
            File destinationDocument = (File)Item.Item;
            
            FolderItem returnDocumentItem = null;
            try
            {
                destinationDocument.Name = Item.ItemName;

                // As in Write, permissions are copied and then cleared so the create call carries
                // none and the copy drives the sync.
                List<global::Google.Apis.Drive.v3.Data.Permission> sourcePermissionList = destinationDocument.Permissions == null ? null : destinationDocument.Permissions.ToList();

                // remove permission from destination
                destinationDocument.Permissions = null;
                var request = DriveServiceObj.Files.Create(destinationDocument);
                request.Fields = DefaultSelectFields;
                if (string.IsNullOrEmpty(destinationDocument.DriveId))
                {
                    request.IgnoreDefaultVisibility = true;
                }
                else
                {
                    request.SupportsAllDrives = true;
                }
                var Response = GoogleHelper.InvokeApiCall(() =>
                {
                    return request.Execute();
                }, this);
                List<Error> permissionRemoveError = null;
                List<Error> permissionAddError = null;
                // When the create returns null, no sync runs and the method returns null.
                if (Response != null)
                {
                    if (this.ProviderUserContext != null && this.ProviderUserContext.IsMigratePermission)
                    {
                        this.ManageRemovePermission(ref Response, sourcePermissionList, out permissionRemoveError);
                        this.ManageAddPermissions(ref Response, sourcePermissionList, out permissionAddError);
                    }
                    // An item with ItemID "ROOT" skips setting the modified time.
                    if (Item.ItemID != "ROOT")
                    {
                        Error SetFileTimeError = null;
                            if (Response.ModifiedTime != null)
                            {
                                // The time passed is the ModifiedTime from the create response,
                                // not Item.ItemDateTime.
                                var ResponseTmp = SetDateTimeToFile(Response.DriveId, Response.ModifiedTime ?? DateTime.Now, Response.Id, out SetFileTimeError);
                                // On failure the created folder is kept and the error becomes a
                                // warning on the caller's item.
                                if (ResponseTmp == null)
                                {
                                    Helper.AddWarningErrortoItem(Item, SetFileTimeError);
                                }
                                else
                                {
                                    Response = ResponseTmp;
                                }
                            }
                    }
                    // ID and parent come from Drive, while name, path, root flag and dates come
                    // from the input item.
                    returnDocumentItem = new FolderItem(this.UserEmailID, Response)
                    {
                        ItemID = Response.Id,
                        ParentItemID = Response.Parents?[0],
                        FolderType = FolderType.Document,
                        IsRootFolder = Item.IsRootFolder,
                        Path = Item.Path,
                        ItemDateTime = Item.ItemDateTime,
                        ItemCreatedDateTime = Item.ItemCreatedDateTime,
                        ItemName = Item.ItemName
                    };

                    Helper.AddWarningErrortoItem(returnDocumentItem, permissionRemoveError);
                    Helper.AddWarningErrortoItem(returnDocumentItem, permissionAddError);
                }

                return returnDocumentItem;
            }
            catch (Exception e)
            {
                throw new ProviderException("Error writing document folder", new Error(ErrorCode.GeneralError, e));
            }
        }

        /// <summary>
        /// Fills ChunkData, which is passed by ref, by one of three routes: a byte-range download
        /// when the file is larger than one chunk, an export when MimeType is in
        /// ExportFormatSupported, or else a whole-file media download. It returns true when a route
        /// produced a response or data.
        /// </summary>
        public bool ReadChunk(DocumentItem DocumentItem, ref ChunkData ChunkData)
        {
            try
            {
                bool retunValue = false;
                HttpWebRequest webRequest = null;
                HttpWebResponse webResponse = null;
                Stream writeStream = null;
                // The ranged route returns from inside this block, so it never reaches the
                // fallback download below.
                if (ChunkData.FileSize > ChunkData.ChuckSize)
                {
                    try
                    {
                        // Example: ChuckSize 4, FileSize 10, ChunkIndex 2 gives rangeFrom 8 and
                        // rangeTo 11, which is clamped to 9, the last byte.
                        long rangeFrom = (ChunkData.ChunkIndex * ChunkData.ChuckSize);
                        long rangeTo = rangeFrom + ChunkData.ChuckSize - 1;
                        if (ChunkData.FileSize <= rangeTo)
                        {
                            rangeTo = ChunkData.FileSize - 1;
                        }
                        var f_URL = GoogleHelper.CreateChunkURL(GoogleConstant.DOWNLOAD_URL, DocumentItem.ItemID);
                        webResponse = GoogleHelper.InvokeApiCall(() =>
                        {
                            webRequest = GoogleHelper.CreateHttpWebRequestObj(f_URL, false);
                            webRequest.Headers.Add("Authorization", "Bearer  " + this.Authenticator.Token);
                            // AddRange takes inclusive bounds, which is why rangeTo is ChuckSize -
                            // 1 past rangeFrom.
                            webRequest.AddRange(rangeFrom, rangeTo);
                            return (HttpWebResponse)webRequest.GetResponse();
                        }, this);
                        if (webResponse != null)
                        {
                            // Data is copied only for a 206 response. Any other non-null response
                            // still sets the result to true without touching FileData.
                            if (webResponse.StatusCode == System.Net.HttpStatusCode.PartialContent)
                            {
                                writeStream = GoogleHelper.InvokeApiCall(() =>
                                {
                                    return webResponse.GetResponseStream();
                                }, this);
                                using (MemoryStream TempMemStream = new MemoryStream())
                                {
                                    writeStream.CopyTo(TempMemStream);
                                    ChunkData.StartOffset = rangeFrom;
                                    ChunkData.EndOffset = rangeTo;
                                    ChunkData.FileData = TempMemStream.ToArray();
                                    // The chunk is the last one when it ends on the final byte; in
                                    // the example above 9 == 10 - 1, so IsEOF is true.
                                    if (ChunkData.FileSize - 1 == rangeTo)
                                    {
                                        ChunkData.IsEOF = true;
                                    }
                                    else
                                    {
                                        ChunkData.IsEOF = false;
                                    }
                                    DocumentItem.IsEOF = ChunkData.IsEOF;
                                    TempMemStream.Close();
                                    TempMemStream.Dispose();
                                    try
                                    {
                                        webResponse.Close();
                                    }
                                    catch (Exception) { }

                                }
                            }
                            webResponse.Close();
                            webRequest = null;
                            webResponse = null;
                            writeStream = null;
                            retunValue = true;
                        }
                        return retunValue;
                    }
                    catch (Exception ex)
                    {
                        webResponse?.Close();
                        throw new ProviderException("Error read document chunck", new Error(ErrorCode.GeneralError, ex));
                    }
                }
                else if (ExportFormatSupported.Contains(DocumentItem.MimeType))
                {
                    using (MemoryStream downloadStrem = new MemoryStream())
                    {
                        global::Google.Apis.Download.IDownloadProgress progress = null;
                        byte[] data = GoogleHelper.InvokeApiCall(() =>
                        {
                            progress = this.DriveServiceObj.Files.Export(DocumentItem.ItemID, DocumentItem.MimeType)
                                .DownloadWithStatus(downloadStrem);
                            return downloadStrem.ToArray();
                        }, this);
                        // A failed download is reported in the progress, not thrown.
                        if (progress.Exception != null) throw progress.Exception;

                        if (data != null && data.Length > 0)
                        {
                            // When the export has bytes, a new ChunkData built from the chunk size
                            // and the exported length replaces the caller's instance through the
                            // ref parameter.
                            ChunkData = new ChunkData(ChunkData.ChuckSize, data.Length);
                            ChunkData.FileData = data;
                            ChunkData.EndOffset = data.Length - 1;
                        }
                        ChunkData.StartOffset = 0;

                        downloadStrem.Flush();
                        downloadStrem.Close();
                        ChunkData.IsEOF = true;
                        DocumentItem.IsEOF = true;
                        DocumentItem.SizeEstimate = ChunkData.FileSize;
                        retunValue = true;
                    }
                }
                // Runs when nothing was read yet: for small files outside the export list, and
                // also after an export that produced no bytes.
                if (ChunkData.FileData == null || ChunkData.FileData.Length == 0)
                {
                    FilesResource.GetRequest getReq = this.DriveServiceObj.Files.Get(DocumentItem.ItemID);

                    using (MemoryStream downloadStrem = new MemoryStream())
                    {
                        try
                        {
                            global::Google.Apis.Download.IDownloadProgress progress = null;
                            ChunkData.FileData = GoogleHelper.InvokeApiCall(() =>
                            {
                                progress = getReq.DownloadWithStatus(downloadStrem);
                                return downloadStrem.ToArray();
                            }, this);
                            if (progress.Exception != null) throw progress.Exception;
                            ChunkData.StartOffset = 0;
                            ChunkData.EndOffset = ChunkData.FileData.Length - 1;
                            downloadStrem.Flush();
                            downloadStrem.Close();
                            ChunkData.IsEOF = true;
                            DocumentItem.IsEOF = true;
                            DocumentItem.SizeEstimate = ChunkData.FileSize;
                            getReq = null;
                            retunValue = true;
                            // A download that produced zero bytes leaves FileData null rather than
                            // an empty array.
                            if (ChunkData.FileData?.Count() == 0)
                            {
                                ChunkData.FileData = null;
                            }

                        }
                        catch (Exception ex)
                        {
                            throw new ProviderException("Error read document chunck", new Error(ErrorCode.GeneralError, ex));
                        }
                    }

                }
                return retunValue;
            }
            catch (Exception e)
            {
                throw new ProviderException("Error read document chunck", new Error(ErrorCode.GeneralError, e));
            }
        }

        /// <summary>
        /// Sends one chunk to DocumentItem.ChunkUploadURL, the session opened by Write. It returns
        /// true when the chunk is empty or the server answers 200. After that 200 response, the
        /// file's modified time is set to DocumentItem.ItemDateTime.
        /// </summary>
        public bool WriteChunk(DocumentItem DocumentItem, ref ChunkData ChunkData)
        {
            HttpWebRequest httpRequest = null;
            bool returnValue = false;
            try
            {
                // An empty chunk sends nothing and marks the upload complete.
                if (ChunkData.FileData == null || ChunkData.FileData.Length == 0)
                {
                    ChunkData.IsEOF = true;
                    returnValue = true;
                }
                else
                {
                    long FileSize = ChunkData.FileSize;
                    // When FileSize is not set, the chunk's own length is used as the total, which
                    // fits a file sent in a single chunk.
                    if (ChunkData.FileSize <= 0)
                    {
                        if (ChunkData.FileData?.Length > 0)
                        {
                            FileSize = ChunkData.FileData.Length;
                        }
                    }
                    long startOffset = ChunkData.StartOffset;
                    long endOffset = ChunkData.EndOffset;
                    var fileData = ChunkData.FileData;

                    using (HttpWebResponse webResponseObj = GoogleHelper.InvokeApiCall(() =>
                    {
                        httpRequest = CreateHTTPRequestQuery(DocumentItem, FileSize, startOffset, endOffset, fileData);
                        return (HttpWebResponse)httpRequest.GetResponse();
                    }, this))
                    {
                        // Only a 200 response counts as success, and only then is the modified
                        // time applied. A failure to set that time becomes a warning on the item
                        // rather than an error.
                        if (webResponseObj != null && webResponseObj.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            webResponseObj.Close();
                            returnValue = true;
                            Error retErrorobj = null;
                            if (SetDateTimeToFile(((File)DocumentItem.Item).DriveId, DocumentItem.ItemDateTime,
                                DocumentItem.ItemID, out retErrorobj) == null)
                            {
                                Helper.AddWarningErrortoItem(DocumentItem, retErrorobj);
                            }
                        }
                    }
                }

                return returnValue;
            }
            catch (ProviderException lex)
            {
                if (lex.Error.ErrorCode == ErrorCode.ProviderMaximumUploadLimitError)
                {
                    returnValue = true;
                    return returnValue;
                }
                return returnValue;
            }
            catch (Exception e)
            {
                throw new ProviderException("Error writing document chunck", new Error(ErrorCode.GeneralError, e));
            }
            finally
            {
                httpRequest = null;
            }
        }

        /// <summary>
        /// Builds a PATCH to the upload session and writes fileData as its body, then returns the
        /// request; the caller reads the response.
        /// </summary>
        HttpWebRequest CreateHTTPRequestQuery(DocumentItem DocumentItem, long FileSize, long startOffset, long endOffset, byte[] fileData)
        {
            HttpWebRequest httpRequest = null;
            try
            {
                httpRequest = GoogleHelper.CreateHttpWebRequestObj(DocumentItem.ChunkUploadURL, true);
                httpRequest.Method = GoogleConstant.PATCH;
                httpRequest.ContentLength = fileData.Length;
                httpRequest.SendChunked = true;
                // Example: start 0, end 262143 and FileSize 1000000 give "bytes 0-262143/1000000".
                httpRequest.Headers["Content-Range"] = "bytes " + startOffset.ToString() + "-" + endOffset.ToString() + "/" + FileSize.ToString();

                using (Stream putStream = GoogleHelper.InvokeApiCall(() =>
                {
                    return httpRequest.GetRequestStream();
                }, this))
                {
                    if (putStream != null)
                    {
                        //Write the remaining chunk
                        MemoryStream tempStrm = new MemoryStream(fileData);
                        tempStrm.CopyTo(putStream);
                        putStream.Flush();
                        putStream.Close();
                        tempStrm.Close();
                    }
                }
                return httpRequest;

            }
            catch (Exception e)
            {
                throw new ProviderException("Error Create HTTP Request Query", new Error(ErrorCode.GeneralError, e));
            }

        }

        /// <summary>
        /// Collects every shared drive visible to the user as a FolderItem whose Path is the drive
        /// name, requesting two drives per page and following next-page tokens until none remains.
        /// </summary>
        public List<FolderItem> GetDriveList()
        {
            DrivesResource.ListRequest DriveResourceListRequest = null;
            List<FolderItem> ToRetrunFolderList = new List<FolderItem>();
            DriveResourceListRequest = this.DriveServiceObj.Drives.List();
            DriveResourceListRequest.PageSize = 2;
            try
            {
                IList<global::Google.Apis.Drive.v3.Data.Drive> DriveEntries = null;
                global::Google.Apis.Drive.v3.Data.DriveList DrivesListobj = null;
                do
                {
                    if (DrivesListobj != null && DrivesListobj.NextPageToken != null)
                    {
                        DriveResourceListRequest.PageToken = DrivesListobj.NextPageToken;
                    }
                    DrivesListobj = GoogleHelper.InvokeApiCall(() =>
                    {
                        return DriveResourceListRequest.Execute();
                    }, this);
                    DriveEntries = DrivesListobj.Drives;
                    if (DriveEntries != null)
                    {
                        if (ToRetrunFolderList == null)
                        {
                            ToRetrunFolderList = new List<FolderItem>();
                        }
                        ToRetrunFolderList.AddRange(DriveEntries.Select(DriveEntry => new FolderItem(UserEmailID, DriveEntry)
                        {
                            ItemID = DriveEntry.Id,
                            ItemName = DriveEntry.Name,
                            Path = DriveEntry.Name
                        }).ToList());
                    }
                }
                while (DrivesListobj != null && DrivesListobj.NextPageToken != null);
            }
            catch (Exception e)
            {
                throw new ProviderException("Error getting drive list", new Error(ErrorCode.GeneralError, e));
            }
            finally
            {
                DriveResourceListRequest = null;
            }
            return ToRetrunFolderList;
        }

        #endregion Document Writer

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Method to get the Google doc export format MimeType
        /// </summary>
        private string GetDocumentExportMimeType(string p_MimeType)
        {
            string returnValue = p_MimeType;
            try
            {
                switch (p_MimeType?.ToLower())
                {
                    case "application/vnd.google-apps.document": returnValue = "application/vnd.openxmlformats-officedocument.wordprocessingml.document"; break;
                    case "application/vnd.google-apps.drawing": returnValue = "image/jpeg"; break;
                    case "application/vnd.google-apps.presentation": returnValue = "application/vnd.openxmlformats-officedocument.presentationml.presentation"; break;
                    case "application/vnd.google-apps.script": returnValue = "application/vnd.google-apps.script+json"; break;
                    case "application/vnd.google-apps.spreadsheet": returnValue = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"; break;
                    default: returnValue = p_MimeType; break;
                }
            }
            catch (Exception e)
            {
                throw new ProviderException("Error convert to document export MimeType", new Error(ErrorCode.ProviderConvertToDocumentExportMimeTypeError, e));
            }
            return returnValue;

        }


        #endregion Private Methods
    }
}
