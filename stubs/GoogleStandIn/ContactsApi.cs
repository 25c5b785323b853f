// Stand-in for Google's contacts feeds (https://www.google.com/m8/feeds/): contacts, their photos
// and contact groups of the signed-in user, in GData's Atom form, kept in memory.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

public static class ContactsApi
{
    private class Entry
    {
        public string Id;
        public XElement Body;
        public DateTime Updated;
        public byte[] Photo;
        public string PhotoEtag;
    }

    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace GD = "http://schemas.google.com/g/2005";
    private static readonly Dictionary<string, List<Entry>> Feeds = new Dictionary<string, List<Entry>>();

    public static void Map(WebApplication app, State state)
    {
        // Only the caller's own feeds ('default' or the caller's address) are answered.
        Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object>> ownFeedOnly = (context, next) => Google.Guarded(state, context, next,
            Google.IsCaller(context.HttpContext, (string)context.HttpContext.Request.RouteValues["user"])
                ? null : Results.Text("Cannot request contacts belonging to another user", statusCode: 403));

        var api = app.MapGroup("/m8/feeds/{kind:regex(^(contacts|groups)$)}/{user}").AddEndpointFilter(ownFeedOnly);

        // Query parameters that Google's feed honours, such as q, group and showdeleted, are not
        // read here, so they do not narrow the result.
        api.MapGet("/full", (HttpContext context, string kind, string user) =>
        {
            IQueryCollection query = context.Request.Query;
            IEnumerable<Entry> entries = Feed(context, kind);
            if (query.ContainsKey("updated-min"))
            {
                entries = entries.Where(e => e.Updated >= Time(query["updated-min"]));
            }
            if (query.ContainsKey("updated-max"))
            {
                entries = entries.Where(e => e.Updated < Time(query["updated-max"]));
            }
            if (query["orderby"] == "lastmodified")
            {
                entries = query["sortorder"] == "descending" ? entries.OrderByDescending(e => e.Updated) : entries.OrderBy(e => e.Updated);
            }
            int start = int.TryParse(query["start-index"], out int index) ? index : 1;
            int max = int.TryParse(query["max-results"], out int size) ? size : 25;
            // The feed carries no openSearch:totalResults and no next link, unlike Google's. A
            // client that pages by following the next link stops after the first page.
            XElement feed = new XElement(Atom + "feed", new XAttribute(XNamespace.Xmlns + "gd", GD),
                new XElement(Atom + "title", kind),
                entries.Skip(start - 1).Take(max).Select(e => ToXml(context, kind, e)));
            return Atomic(feed);
        });

        api.MapPost("/full", async (HttpContext context, string kind) =>
        {
            XElement body = await XElement.LoadAsync(context.Request.Body, LoadOptions.None, CancellationToken.None);
            if (string.IsNullOrEmpty((string)body.Element(Atom + "title")) && kind == "groups")
            {
                return Results.Text("Entry does not have any fields set", statusCode: 400);
            }
            Entry entry = new Entry { Id = state.NewId(kind == "groups" ? "g" : "c"), Body = body, Updated = DateTime.UtcNow };
            Feed(context, kind).Add(entry);
            return Atomic(ToXml(context, kind, entry), 201);
        });

        api.MapGet("/{projection:regex(^(base|full)$)}/{id}", (HttpContext context, string kind, string id) =>
        {
            Entry entry = Feed(context, kind).FirstOrDefault(e => e.Id == id);
            return entry == null ? Results.Text("Contact not found.", statusCode: 404) : Atomic(ToXml(context, kind, entry));
        });

        var photos = app.MapGroup("/m8/feeds/photos/media/{user}/{id}").AddEndpointFilter(ownFeedOnly);

        photos.MapGet("", (HttpContext context, string id) =>
        {
            Entry entry = Feed(context, "contacts").FirstOrDefault(e => e.Id == id);
            return entry?.Photo == null ? Results.Text("Photo not found", statusCode: 404) : Results.Bytes(entry.Photo, "image/*");
        });

        photos.MapPut("", (HttpContext context, string id) =>
        {
            Entry entry = Feed(context, "contacts").FirstOrDefault(e => e.Id == id);
            if (entry == null)
            {
                return Results.Text("Contact not found.", statusCode: 404);
            }
            MemoryStream photo = new MemoryStream();
            context.Request.Body.CopyToAsync(photo).Wait();
            entry.Photo = photo.ToArray();
            entry.PhotoEtag = "\"" + Guid.NewGuid().ToString("N") + "\"";
            entry.Updated = DateTime.UtcNow;
            return Results.Ok();
        });
    }

    private static List<Entry> Feed(HttpContext context, string kind)
    {
        string key = kind + ":" + Google.Caller(context).Email.ToLowerInvariant();
        if (!Feeds.TryGetValue(key, out List<Entry> feed))
        {
            Feeds[key] = feed = new List<Entry>();
        }
        return feed;
    }

    /// <summary>
    /// The stored entry with its id, update time and, for a contact, the photo link.
    /// </summary>
    private static XElement ToXml(HttpContext context, string kind, Entry entry)
    {
        string user = Google.Caller(context).Email;
        XElement xml = new XElement(entry.Body);
        // Only an id, an updated time and, for contacts, a photo link are put back. Google's
        // entries also carry self and edit links and a gd:etag, which this stub never gives.
        xml.Elements(Atom + "id").Concat(xml.Elements(Atom + "updated")).Concat(xml.Elements(Atom + "link")).Remove();
        xml.AddFirst(new XElement(Atom + "id", "http://www.google.com/m8/feeds/" + kind + "/" + user + "/base/" + entry.Id),
            new XElement(Atom + "updated", XmlConvert.ToString(entry.Updated, XmlDateTimeSerializationMode.Utc)));
        if (kind == "contacts")
        {
            XElement photo = new XElement(Atom + "link",
                new XAttribute("rel", "http://schemas.google.com/contacts/2008/rel#photo"),
                new XAttribute("type", "image/*"),
                new XAttribute("href", "https://www.google.com/m8/feeds/photos/media/" + user + "/" + entry.Id));
            if (entry.PhotoEtag != null)
            {
                photo.Add(new XAttribute(GD + "etag", entry.PhotoEtag));
            }
            xml.Add(photo);
        }
        return xml;
    }

    private static IResult Atomic(XElement xml, int status = 200)
    {
        return Results.Text(xml.ToString(SaveOptions.DisableFormatting), "application/atom+xml; charset=UTF-8", statusCode: status);
    }

    private static DateTime Time(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
}
