/*
 * Holds the shared settings for calls to Google's REST services: URL templates for Drive downloads
 * and resumable uploads, HTTP header and method strings, and the OAuth scope lists requested for
 * read or write access to users, mail, calendar, contacts and Drive documents. The URL templates
 * carry a {0} slot that GoogleHelper.CreateChunkURL fills with string.Format.
 */
using System;
using System.Collections.Generic;

namespace PrinoVex.Web.Google
{
    public static class GoogleConstant
    {
        /// <summary>
        /// The {0} slot takes the Drive file ID, and alt=media makes Drive return the file's
        /// content instead of its metadata.
        /// </summary>
        public const string DOWNLOAD_URL = "https://www.googleapis.com/drive/v3/files/{0}?alt=media";
        /// <summary>
        /// This also has a {0} slot for a file ID, so the upload is aimed at a file that already
        /// exists; uploadType=resumable asks for a resumable session instead of a single-request
        /// upload.
        /// </summary>
        public const string UPLOAD_URL = "https://www.googleapis.com/upload/drive/v3/files/{0}?uploadType=resumable";
        /// <summary>
        /// The trailing space lets an access token be appended directly, giving the Bearer form
        /// used in an Authorization header.
        /// </summary>
        public const string AUTHENTICATOR_TYPE = "Bearer ";
        /// <summary>
        /// The HTTP verb kept as a string, for APIs that take the request method by name.
        /// </summary>
        public const string PATCH = "PATCH";
        public const string CertificatePassword = "notasecret";

        /// <summary>
        /// Marking the field readonly fixes only its reference, so any caller can still change the
        /// List, and that change shows in every later use of the shared instance. All three user
        /// scopes are read-only directory scopes. The email read and write lists share the labels
        /// scope, and the contacts read and write lists hold the same single scope.
        /// </summary>
        public static readonly List<String> ReadUserScopes = new List<string>() {                                                                                       
                                                                                        "https://www.googleapis.com/auth/admin.directory.user.readonly",
                                                                                        "https://www.googleapis.com/auth/admin.directory.userschema.readonly",
                                                                                        "https://www.googleapis.com/auth/admin.directory.rolemanagement.readonly"};
        /// <summary>
        /// Read Scope For Google Email Permission
        /// </summary>
        public static readonly List<String> ReadEmailScopes = new List<string>() { "https://www.googleapis.com/auth/gmail.readonly",
                                                                                    "https://www.googleapis.com/auth/gmail.labels"};
        /// <summary>
        /// Read Scope For Google Calendar Permission
        /// </summary>
        public static readonly List<String> ReadCalendarScopes = new List<string>() { "https://www.googleapis.com/auth/calendar.readonly",
                                                                                       "https://www.googleapis.com/auth/calendar.events.readonly",
                                                                                       "https://www.googleapis.com/auth/calendar.settings.readonly"};
        /// <summary>
        /// Read Scope For Google Contacts Permission
        /// </summary>
        public static readonly List<String> ReadContactsScopes = new List<string>() { "https://www.google.com/m8/feeds" };
        
        /// <summary>
        /// Read Scope For Google Document Permission
        /// </summary>
        public static readonly List<String> ReadDocumentScopes = new List<string>() {"https://www.googleapis.com/auth/drive.readonly", "https://www.googleapis.com/auth/drive.metadata.readonly"};

        /// <summary>
        /// Write Scope For Google Email Permission
        /// </summary>
        public static readonly List<String> WriteEmailScopes = new List<string>() { "https://www.googleapis.com/auth/gmail.insert",
                                                                                    "https://www.googleapis.com/auth/gmail.labels" 
                                                                                   };
        /// <summary>
        /// Write Scope For Google Calendar Permission
        /// </summary>
        public static readonly List<String> WriteCalendarScopes = new List<string>() { "https://www.googleapis.com/auth/calendar",
                                                                                        "https://www.googleapis.com/auth/calendar.events"
                                                                                      };
        /// <summary>
        /// Write Scope For Google Contacts Permission
        /// </summary>
        public static readonly List<String> WriteContactsScopes = new List<string>() { "https://www.google.com/m8/feeds" };

        /// <summary>
        /// Write Scope For Google document Permission
        /// </summary>
        public static readonly List<String> WriteDocumentScopes = new List<string>() {"https://www.googleapis.com/auth/drive"};
    }
}
