// Stand-in for Google's Calendar servers: calendar list, calendars and events of the signed-in
// user, kept in memory. Each user has a primary calendar whose id is the user's address.
using System.Globalization;
using System.Text.Json.Nodes;

public static class CalendarApi
{
    private class CalendarData
    {
        public JsonObject Calendar;
        public string Owner;
        public readonly List<JsonObject> Events = new List<JsonObject>();
    }

    private static readonly Dictionary<string, CalendarData> Calendars = new Dictionary<string, CalendarData>();
    private static readonly Dictionary<string, List<JsonObject>> Lists = new Dictionary<string, List<JsonObject>>();

    public static void Map(WebApplication app, State state)
    {
        var api = app.MapGroup("/calendar/v3").AddEndpointFilter((context, next) => Google.Guarded(state, context, next,
            Google.Caller(context.HttpContext).Calendar ? null : Google.Error(403, "Calendar service is not enabled for this user.", "forbidden")));

        api.MapGet("/users/me/calendarList", (HttpContext context, int? maxResults, string pageToken) =>
        {
            SeedUser user = Google.Caller(context);
            var (page, next) = Google.Page(List(user), pageToken, maxResults, 100);
            return Results.Json(new JsonObject
            {
                ["kind"] = "calendar#calendarList",
                ["items"] = new JsonArray(page.Select(e => (JsonNode)Entry(e)).ToArray()),
                ["nextPageToken"] = next
            });
        });

        api.MapGet("/users/me/calendarList/{calendarId}", (HttpContext context, string calendarId) =>
        {
            JsonObject entry = List(Google.Caller(context)).FirstOrDefault(e => (string)e["id"] == calendarId);
            return entry == null ? NotFound() : Results.Json(Entry(entry));
        });

        // Body keys are merged into the stored settings, so keys left out keep their earlier
        // values. Google's update (PUT) replaces the whole entry.
        api.MapPut("/users/me/calendarList/{calendarId}", async (HttpContext context, string calendarId) =>
        {
            JsonObject body = await Google.ReadJson(context.Request);
            JsonObject entry = List(Google.Caller(context)).FirstOrDefault(e => (string)e["id"] == calendarId);
            if (entry == null)
            {
                return NotFound();
            }
            JsonObject settings = (JsonObject)entry["settings"];
            foreach (var setting in body.Where(p => p.Key is not ("id" or "accessRole" or "primary" or "kind" or "etag")).ToList())
            {
                settings[setting.Key] = setting.Value?.DeepClone();
            }
            return Results.Json(Entry(entry));
        });

        api.MapGet("/calendars/{calendarId}", (HttpContext context, string calendarId) =>
        {
            CalendarData calendar = Find(Google.Caller(context), calendarId);
            return calendar == null ? NotFound() : Results.Json(calendar.Calendar);
        });

        api.MapPost("/calendars", async (HttpContext context) =>
        {
            JsonObject body = await Google.ReadJson(context.Request);
            SeedUser user = Google.Caller(context);
            if (string.IsNullOrEmpty((string)body["summary"]))
            {
                return Google.Error(400, "Missing title.", "required");
            }
            string id = state.NewId("c") + "@group.calendar.google.com";
            body["id"] = id;
            body["kind"] = "calendar#calendar";
            body["timeZone"] ??= "UTC";
            Calendars[id] = new CalendarData { Calendar = body, Owner = user.Email };
            List(user).Add(new JsonObject { ["id"] = id, ["accessRole"] = "owner", ["settings"] = new JsonObject() });
            return Results.Json(body);
        });

        // Cancelled events are listed too. Google leaves them out unless showDeleted is true, a
        // parameter this stub does not take.
        api.MapGet("/calendars/{calendarId}/events", (HttpContext context, string calendarId, int? maxResults, string pageToken, string timeMin, string timeMax) =>
        {
            CalendarData calendar = Find(Google.Caller(context), calendarId);
            if (calendar == null)
            {
                return NotFound();
            }
            // As Google applies the window: an event ends after timeMin and starts before timeMax.
            IEnumerable<JsonObject> events = calendar.Events;
            if (timeMin != null)
            {
                events = events.Where(e => Time(e["end"] ?? e["start"]) > Time(timeMin));
            }
            if (timeMax != null)
            {
                events = events.Where(e => Time(e["start"]) < Time(timeMax));
            }
            var (page, next) = Google.Page(events, pageToken, maxResults, 250);
            return Results.Json(new JsonObject
            {
                ["kind"] = "calendar#events",
                ["timeZone"] = calendar.Calendar["timeZone"]?.DeepClone(),
                ["items"] = new JsonArray(page.Select(e => e.DeepClone()).ToArray()),
                ["nextPageToken"] = next
            });
        });

        api.MapGet("/calendars/{calendarId}/events/{eventId}", (HttpContext context, string calendarId, string eventId) =>
        {
            JsonObject found = Find(Google.Caller(context), calendarId)?.Events.FirstOrDefault(e => (string)e["id"] == eventId);
            return found == null ? NotFound() : Results.Json(found);
        });

        api.MapPost("/calendars/{calendarId}/events/import", async (HttpContext context, string calendarId, bool? supportsAttachments) =>
        {
            JsonObject body = await Google.ReadJson(context.Request);
            CalendarData calendar = Find(Google.Caller(context), calendarId);
            if (calendar == null)
            {
                return NotFound();
            }
            if (string.IsNullOrEmpty((string)body["iCalUID"]))
            {
                return Google.Error(400, "Invalid iCalUID value.", "invalid");
            }
            string organizer = (string)body["organizer"]?["email"];
            bool isAttendee = body["attendees"]?.AsArray().Any(a => string.Equals((string)a["email"], calendar.Owner, StringComparison.OrdinalIgnoreCase)) ?? false;
            if (organizer != null && !string.Equals(organizer, calendar.Owner, StringComparison.OrdinalIgnoreCase) && !isAttendee)
            {
                return Google.Error(400, "The owner of the calendar must either be the organizer or an attendee of an event that is imported.",
                    "participantIsNeitherOrganizerNorAttendee", "calendar");
            }
            // Importing an iCalUID the calendar already has updates that event, unless that event
            // was deleted (cancelled): a deleted event keeps its identifiers.
            JsonObject existing = calendar.Events.FirstOrDefault(e => (string)e["iCalUID"] == (string)body["iCalUID"]);
            if ((string)existing?["status"] == "cancelled")
            {
                return Google.Error(409, "The requested identifier already exists.", "duplicate");
            }
            if (existing != null)
            {
                body["id"] = existing["id"]?.DeepClone();
                calendar.Events.Remove(existing);
            }
            return Add(state, calendar, body, supportsAttachments == true);
        });

        // Neither this route nor Add checks for start and end times. Google requires them and
        // answers 400 when they are missing.
        api.MapPost("/calendars/{calendarId}/events", async (HttpContext context, string calendarId, bool? supportsAttachments) =>
        {
            JsonObject body = await Google.ReadJson(context.Request);
            CalendarData calendar = Find(Google.Caller(context), calendarId);
            if (calendar == null)
            {
                return NotFound();
            }
            body["iCalUID"] ??= state.NewId("ical") + "@google.com";
            return Add(state, calendar, body, supportsAttachments == true);
        });
    }

    private static IResult Add(State state, CalendarData calendar, JsonObject body, bool supportsAttachments)
    {
        string id = (string)body["id"];
        if (id != null && calendar.Events.Any(e => (string)e["id"] == id))
        {
            return Google.Error(409, "The requested identifier already exists.", "duplicate");
        }
        body["id"] = id ?? state.NewId("e");
        // Only id, kind, status, organizer and updated are filled in. Events stored by Google also
        // get fields such as etag, htmlLink, created, creator and sequence.
        body["kind"] = "calendar#event";
        body["status"] ??= "confirmed";
        if ((string)body["organizer"]?["email"] == null)
        {
            body["organizer"] = new JsonObject { ["email"] = calendar.Owner };
        }
        body["updated"] = Google.Now();
        if (!supportsAttachments)
        {
            body.Remove("attachments");
        }
        calendar.Events.Add(body);
        return Results.Json(body);
    }

    /// <summary>
    /// The user's calendar list, made on first use with the user's primary calendar.
    /// </summary>
    private static List<JsonObject> List(SeedUser user)
    {
        string key = user.Email.ToLowerInvariant();
        if (!Lists.TryGetValue(key, out List<JsonObject> list))
        {
            Calendars[user.Email] = new CalendarData
            {
                Owner = user.Email,
                Calendar = new JsonObject
                {
                    ["kind"] = "calendar#calendar",
                    ["id"] = user.Email,
                    ["summary"] = user.Email,
                    ["timeZone"] = "UTC",
                    ["conferenceProperties"] = new JsonObject { ["allowedConferenceSolutionTypes"] = new JsonArray("hangoutsMeet") }
                }
            };
            list = new List<JsonObject> { new JsonObject { ["id"] = user.Email, ["accessRole"] = "owner", ["primary"] = true, ["settings"] = new JsonObject() } };
            Lists[key] = list;
        }
        return list;
    }

    private static CalendarData Find(SeedUser user, string calendarId)
    {
        if (calendarId == "primary")
        {
            calendarId = user.Email;
        }
        return List(user).Any(e => string.Equals((string)e["id"], calendarId, StringComparison.OrdinalIgnoreCase))
            ? Calendars.First(c => string.Equals(c.Key, calendarId, StringComparison.OrdinalIgnoreCase)).Value
            : null;
    }

    private static JsonObject Entry(JsonObject entry)
    {
        JsonObject result = Calendars[(string)entry["id"]].Calendar.DeepClone().AsObject();
        result["kind"] = "calendar#calendarListEntry";
        result["accessRole"] = entry["accessRole"]?.DeepClone();
        if (entry["primary"] != null)
        {
            result["primary"] = true;
        }
        foreach (var setting in (JsonObject)entry["settings"])
        {
            result[setting.Key] = setting.Value?.DeepClone();
        }
        return result;
    }

    private static IResult NotFound() => Google.Error(404, "Not Found", "notFound");

    private static DateTimeOffset Time(JsonNode value)
    {
        string text = value is JsonObject time ? (string)(time["dateTime"] ?? time["date"]) : (string)value;
        return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
    }
}
