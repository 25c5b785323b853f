// Stand-in for Google.Apis.Calendar.v3, which NuGet does not serve here: only the calls and data
// members that CalendarProvider and UserProvider use, against the usual Calendar API address.
using System;
using System.Collections.Generic;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using GoogleClients;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    /// <summary>
    /// Only the Events, Calendars and CalendarList resources exist here; the public CalendarService
    /// also offers Acl, Colors, Freebusy, Settings and Channels.
    /// </summary>
    public class CalendarService : RestService
    {
        public CalendarService(Initializer initializer)
            : base(initializer, "calendar", "https://www.googleapis.com/calendar/v3/", "calendar/v3/")
        {
            Events = new EventsResource(this);
            Calendars = new CalendarsResource(this);
            CalendarList = new CalendarListResource(this);
        }

        public virtual EventsResource Events { get; }
        public virtual CalendarsResource Calendars { get; }
        public virtual CalendarListResource CalendarList { get; }
    }

    /// <summary>
    /// A request about one calendar, named by the calendarId in its path.
    /// </summary>
    public abstract class CalendarRequest<TResponse> : RestRequest<TResponse>
    {
        protected CalendarRequest(IClientService service, string method, string path, string calendarId, object body = null) : base(service, method, path, body)
        {
            CalendarId = calendarId;
        }

        [RequestParameter("calendarId", RequestParameterType.Path)]
        public virtual string CalendarId { get; private set; }
    }

    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List(string calendarId) => new ListRequest(service, calendarId);

        public virtual GetRequest Get(string calendarId, string eventId) => new GetRequest(service, calendarId, eventId);

        public virtual ImportRequest Import(Data.Event body, string calendarId) => new ImportRequest(service, body, calendarId);

        public virtual InsertRequest Insert(Data.Event body, string calendarId) => new InsertRequest(service, body, calendarId);

        public class ListRequest : CalendarRequest<Data.Events>
        {
            /// <summary>
            /// Only paging and the time window can be set; the public list request also takes
            /// options such as singleEvents, orderBy, q and showDeleted.
            /// </summary>
            public ListRequest(IClientService service, string calendarId) : base(service, "GET", "calendars/{calendarId}/events", calendarId) { }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual DateTime? TimeMin { get; set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual DateTime? TimeMax { get; set; }
        }

        public class GetRequest : CalendarRequest<Data.Event>
        {
            public GetRequest(IClientService service, string calendarId, string eventId) : base(service, "GET", "calendars/{calendarId}/events/{eventId}", calendarId)
            {
                EventId = eventId;
            }

            [RequestParameter("eventId", RequestParameterType.Path)]
            public virtual string EventId { get; private set; }
        }

        /// <summary>
        /// A write of one event into a calendar: import keeps the event's iCalUID, insert makes a
        /// new one.
        /// </summary>
        public abstract class WriteRequest : CalendarRequest<Data.Event>
        {
            protected WriteRequest(IClientService service, Data.Event body, string calendarId, string path) : base(service, "POST", path, calendarId, body) { }

            [RequestParameter("supportsAttachments", RequestParameterType.Query)]
            public virtual bool? SupportsAttachments { get; set; }

            [RequestParameter("conferenceDataVersion", RequestParameterType.Query)]
            public virtual int? ConferenceDataVersion { get; set; }
        }

        public class ImportRequest : WriteRequest
        {
            public ImportRequest(IClientService service, Data.Event body, string calendarId)
                : base(service, body, calendarId, "calendars/{calendarId}/events/import") { }
        }

        /// <summary>
        /// Unlike the public insert request, this one has no sendUpdates or maxAttendees option.
        /// </summary>
        public class InsertRequest : WriteRequest
        {
            public InsertRequest(IClientService service, Data.Event body, string calendarId)
                : base(service, body, calendarId, "calendars/{calendarId}/events") { }
        }
    }

    public class CalendarsResource
    {
        private readonly IClientService service;

        public CalendarsResource(IClientService service)
        {
            this.service = service;
        }

        public virtual GetRequest Get(string calendarId) => new GetRequest(service, calendarId);

        public virtual InsertRequest Insert(Data.Calendar body) => new InsertRequest(service, body);

        public class GetRequest : CalendarRequest<Data.Calendar>
        {
            public GetRequest(IClientService service, string calendarId) : base(service, "GET", "calendars/{calendarId}", calendarId) { }
        }

        public class InsertRequest : RestRequest<Data.Calendar>
        {
            public InsertRequest(IClientService service, Data.Calendar body) : base(service, "POST", "calendars", body) { }
        }
    }

    public class CalendarListResource
    {
        private readonly IClientService service;

        public CalendarListResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List() => new ListRequest(service);

        public virtual GetRequest Get(string calendarId) => new GetRequest(service, calendarId);

        public virtual UpdateRequest Update(Data.CalendarListEntry body, string calendarId) => new UpdateRequest(service, body, calendarId);

        /// <summary>
        /// The public request also takes showHidden, showDeleted, minAccessRole and syncToken,
        /// which are missing here.
        /// </summary>
        public class ListRequest : RestRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "GET", "users/me/calendarList") { }

            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual int? MaxResults { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }
        }

        public class GetRequest : CalendarRequest<Data.CalendarListEntry>
        {
            public GetRequest(IClientService service, string calendarId) : base(service, "GET", "users/me/calendarList/{calendarId}", calendarId) { }
        }

        public class UpdateRequest : CalendarRequest<Data.CalendarListEntry>
        {
            public UpdateRequest(IClientService service, Data.CalendarListEntry body, string calendarId) : base(service, "PUT", "users/me/calendarList/{calendarId}", calendarId, body) { }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class Events : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<Event> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>
    /// Holds only a few event fields. The public Event also has End, Attendees, Description,
    /// Location and more, and this class keeps none of those fields from a response.
    /// </summary>
    public class Event : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("iCalUID")]
        public virtual string ICalUID { get; set; }

        [JsonProperty("status")]
        public virtual string Status { get; set; }

        [JsonProperty("organizer")]
        public virtual OrganizerData Organizer { get; set; }

        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; }

        [JsonProperty("attachments")]
        public virtual IList<EventAttachment> Attachments { get; set; }

        public virtual string ETag { get; set; }

        public class OrganizerData
        {
            [JsonProperty("email")]
            public virtual string Email { get; set; }
        }
    }

    /// <summary>
    /// The public EventDateTime also has a TimeZone member, which this one lacks.
    /// </summary>
    public class EventDateTime
    {
        /// <summary>
        /// The date of an all-day event, as yyyy-MM-dd.
        /// </summary>
        [JsonProperty("date")]
        public virtual string Date { get; set; }

        /// <summary>
        /// The start of a timed event as the RFC 3339 text the service sent.
        /// </summary>
        [JsonProperty("dateTime")]
        public virtual string DateTimeRaw { get; set; }

        /// <summary>
        /// DateTimeRaw read as a DateTime.
        /// </summary>
        [JsonIgnore]
        public virtual DateTime? DateTime
        {
            get => Utilities.GetDateTimeFromString(DateTimeRaw);
            set => DateTimeRaw = Utilities.GetStringFromDateTime(value);
        }
    }

    public class EventAttachment
    {
        [JsonProperty("title")]
        public virtual string Title { get; set; }

        [JsonProperty("mimeType")]
        public virtual string MimeType { get; set; }

        [JsonProperty("fileUrl")]
        public virtual string FileUrl { get; set; }

        [JsonProperty("fileId")]
        public virtual string FileId { get; set; }
    }

    public class ConferenceProperties
    {
        [JsonProperty("allowedConferenceSolutionTypes")]
        public virtual IList<string> AllowedConferenceSolutionTypes { get; set; }
    }

    public class Calendar : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        [JsonProperty("location")]
        public virtual string Location { get; set; }

        [JsonProperty("timeZone")]
        public virtual string TimeZone { get; set; }

        [JsonProperty("conferenceProperties")]
        public virtual ConferenceProperties ConferenceProperties { get; set; }

        [JsonProperty("kind")]
        public virtual string Kind { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    /// <summary>
    /// Derives from Calendar here. The public CalendarListEntry is a class of its own, with further
    /// members such as BackgroundColor, Hidden and Selected.
    /// </summary>
    public class CalendarListEntry : Calendar
    {
        [JsonProperty("accessRole")]
        public virtual string AccessRole { get; set; }

        [JsonProperty("primary")]
        public virtual bool? Primary { get; set; }
    }

    public class CalendarList : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<CalendarListEntry> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        public virtual string ETag { get; set; }
    }
}
