// Stand-in for the GData contacts library (Google.GData.Client, Google.GData.Contacts,
// Google.Contacts), which NuGet does not serve here: only the calls and members that
// ContactProvider uses. It speaks GData's Atom form over real HTTP requests to the usual
// https://www.google.com/m8/feeds/ addresses, through HttpWebRequest, so failures are WebExceptions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Google.GData.Client;
using Google.GData.Contacts;

namespace Google.GData.Client
{
    public class RequestSettings
    {
        internal readonly string ApplicationName;
        internal readonly string OAuth2Token;

        public RequestSettings(string applicationName, string oAuth2Token)
        {
            ApplicationName = applicationName;
            OAuth2Token = oAuth2Token;
        }
    }

    /// <summary>
    /// Sends the feed requests with the settings' access token.
    /// </summary>
    public class Service
    {
        private readonly RequestSettings settings;

        public Service(RequestSettings settings)
        {
            this.settings = settings;
        }

        public Stream Query(Uri uri)
        {
            return new MemoryStream(Send("GET", uri, null, null));
        }

        internal byte[] Send(string method, Uri uri, string contentType, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Headers["Authorization"] = "Bearer " + settings.OAuth2Token;
            request.Headers["GData-Version"] = "3.0";
            if (method == "PUT")
            {
                request.Headers["If-Match"] = "*";
            }
            if (body != null)
            {
                request.ContentType = contentType;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
            }
            // An error status makes GetResponse throw WebException, where the GData library raises
            // GDataRequestException.
            using (WebResponse response = request.GetResponse())
            using (MemoryStream content = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(content);
                return content.ToArray();
            }
        }
    }

    /// <summary>
    /// Entries holds only the entries of one response. The GData Feed can fetch further pages while
    /// it is enumerated when auto-paging is on, and these settings cannot ask for that.
    /// </summary>
    public class Feed<T> where T : AtomEntry, new()
    {
        public Feed(IEnumerable<T> entries)
        {
            Entries = entries;
        }

        public IEnumerable<T> Entries { get; }
    }

    /// <summary>
    /// One Atom entry: id, title and update time, read from and written to GData's Atom form.
    /// </summary>
    public abstract class AtomEntry
    {
        internal static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        internal static readonly XNamespace GD = "http://schemas.google.com/g/2005";
        internal static readonly XNamespace GContact = "http://schemas.google.com/contact/2008";

        public string Id { get; set; }
        public string Title { get; set; }
        public DateTime Updated { get; set; }

        internal virtual void Load(XElement entry)
        {
            Id = (string)entry.Element(Atom + "id");
            Title = (string)entry.Element(Atom + "title");
            string updated = (string)entry.Element(Atom + "updated");
            if (updated != null)
            {
                Updated = XmlConvert.ToDateTime(updated, XmlDateTimeSerializationMode.Utc);
            }
        }

        internal virtual XElement ToXml()
        {
            return new XElement(Atom + "entry",
                new XAttribute(XNamespace.Xmlns + "gd", GD),
                new XAttribute(XNamespace.Xmlns + "gContact", GContact),
                new XElement(Atom + "title", Title));
        }

        internal static T Parse<T>(XElement entry) where T : AtomEntry, new()
        {
            T item = new T();
            item.Load(entry);
            return item;
        }
    }
}

namespace Google.GData.Contacts
{
    public class GroupMembership
    {
        public string HRef { get; set; }
    }

    /// <summary>
    /// A contacts or groups feed address with its query options.
    /// </summary>
    public class ContactsQuery
    {
        /// <summary>
        /// The public query also offers options such as showdeleted and group, which this one
        /// cannot put in the address.
        /// </summary>
        private readonly string baseUri;

        public ContactsQuery(string baseUri)
        {
            this.baseUri = baseUri;
        }

        public string OrderBy { get; set; }
        public string SortOrder { get; set; }
        public int NumberToRetrieve { get; set; }
        public int StartIndex { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        public Uri Uri
        {
            get
            {
                List<string> options = new List<string>();
                if (OrderBy != null) options.Add("orderby=" + OrderBy);
                if (SortOrder != null) options.Add("sortorder=" + SortOrder);
                if (NumberToRetrieve > 0) options.Add("max-results=" + NumberToRetrieve);
                if (StartIndex > 0) options.Add("start-index=" + StartIndex);
                if (StartDate != null) options.Add("updated-min=" + XmlConvert.ToString(StartDate.Value, XmlDateTimeSerializationMode.Utc));
                if (EndDate != null) options.Add("updated-max=" + XmlConvert.ToString(EndDate.Value, XmlDateTimeSerializationMode.Utc));
                return new Uri(baseUri + (options.Count > 0 ? "?" + string.Join("&", options) : ""));
            }
        }

        public static string CreateContactsUri(string user)
        {
            return "https://www.google.com/m8/feeds/contacts/" + user + "/full";
        }
    }

    public class GroupsQuery
    {
        public static string CreateGroupsUri(string user)
        {
            return "https://www.google.com/m8/feeds/groups/" + user + "/full";
        }
    }
}

namespace Google.Contacts
{
    /// <summary>
    /// Only id, title, update time, photo link and group memberships are handled. The public
    /// Contact also carries names, e-mail addresses, phone numbers and more, and this stub neither
    /// reads nor writes any of them.
    /// </summary>
    public class Contact : AtomEntry
    {
        private const string PhotoRel = "http://schemas.google.com/contacts/2008/rel#photo";

        public Contact()
        {
            GroupMembership = new List<GroupMembership>();
        }

        public string PhotoEtag { get; set; }
        public Uri PhotoUri { get; set; }
        public List<GroupMembership> GroupMembership { get; set; }

        internal override void Load(XElement entry)
        {
            base.Load(entry);
            XElement photo = entry.Elements(Atom + "link").FirstOrDefault(l => (string)l.Attribute("rel") == PhotoRel);
            if (photo != null)
            {
                PhotoUri = new Uri((string)photo.Attribute("href"));
                PhotoEtag = (string)photo.Attribute(GD + "etag");
            }
            GroupMembership = entry.Elements(GContact + "groupMembershipInfo")
                .Select(g => new GroupMembership { HRef = (string)g.Attribute("href") }).ToList();
        }

        internal override XElement ToXml()
        {
            XElement entry = base.ToXml();
            entry.Add(GroupMembership.Select(g => new XElement(GContact + "groupMembershipInfo",
                new XAttribute("deleted", "false"), new XAttribute("href", g.HRef))));
            return entry;
        }
    }

    public class Group : AtomEntry
    {
    }

    public class ContactsRequest
    {
        public ContactsRequest(RequestSettings settings)
        {
            Service = new Service(settings);
        }

        public Service Service { get; }

        public T Retrieve<T>(Uri uri) where T : AtomEntry, new()
        {
            return AtomEntry.Parse<T>(Load(Service.Send("GET", uri, null, null)));
        }

        public Feed<T> Get<T>(ContactsQuery query) where T : AtomEntry, new()
        {
            XElement feed = Load(Service.Send("GET", query.Uri, null, null));
            return new Feed<T>(feed.Elements(AtomEntry.Atom + "entry").Select(AtomEntry.Parse<T>).ToList());
        }

        public T Insert<T>(Uri feedUri, T entry) where T : AtomEntry, new()
        {
            byte[] body = Encoding.UTF8.GetBytes(entry.ToXml().ToString(SaveOptions.DisableFormatting));
            return AtomEntry.Parse<T>(Load(Service.Send("POST", feedUri, "application/atom+xml", body)));
        }

        public void SetPhoto(Contact contact, Stream photo)
        {
            using (MemoryStream content = new MemoryStream())
            {
                photo.CopyTo(content);
                Service.Send("PUT", contact.PhotoUri, "image/*", content.ToArray());
            }
        }

        private static XElement Load(byte[] content)
        {
            using (MemoryStream stream = new MemoryStream(content))
            {
                return XElement.Load(stream);
            }
        }
    }
}
