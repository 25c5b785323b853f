/*
 * Copies calendars and events into a Google Calendar account and pages through what is already
 * there. Each calendar is modelled as a FolderItem and each event as a CalendarItem. Initialize
 * must run first, because it builds the CalendarService that every other call uses. The two nested
 * iterators fetch one API page per GetPageData call and store the next page token on their
 * request. WriteFolder caches the account's owned calendars in DestinationCalendarsList, and the
 * event iterator reads that cache to fill Path. Write imports events and retries with a changed
 * event when certain API errors come back.
 */
namespace PrinoVex.Web.Google
{
    using global::Google.Apis.Auth.OAuth2;
    using global::Google.Apis.Calendar.v3;
    using global::Google.Apis.Calendar.v3.Data;
    using PrinoVex.Web.Common;
    using System;
    using System.Collections.Generic;
    using System.Linq;


    public class CalendarProvider : GoogleBaseProvider<CalendarItem>, ICalendarProvider<CalendarItem>
    {
        /// <summary>
        /// Filled lazily by WriteFolder with every owned calendar in the account, and refilled only
        /// when null or empty. Calendars that WriteFolder inserts are not added to it afterwards.
        /// It stays null until WriteFolder runs, and until then CalendarIterator leaves Path null.
        /// </summary>
        private List<CalendarListEntry> DestinationCalendarsList = null;
        /// <summary>
        /// Assigned by Initialize; every read and write goes through it, so calling any of them
        /// before Initialize fails with a null reference.
        /// </summary>
        public CalendarService CalendarService;
        /// <summary>
        /// Compared for exact equality with the inner exception message in Write, so a change in
        /// any character of the client library's 409 message stops the conflict fallback from
        /// firing.
        /// </summary>
        private readonly string ConflictEventErrorMessage = "The service calendar has thrown an exception. HttpStatusCode is Conflict. The requested identifier already exists.";
        #region Calendar Iterator

        /// <summary>
        /// Pages through the events of the calendar whose id is ProviderQuery.ParentID. Initialize
        /// must be called before GetPageData, because GetPageData executes the request that
        /// Initialize builds.
        /// </summary>
        public class CalendarIterator : BasePageIterator<CalendarItem>
        {
            private EventsResource.ListRequest EventListRequest;
            private readonly CalendarProvider Context;
            private Calendar Calendar;
            private ProviderQuery ProviderQuery;
            public CalendarIterator(CalendarProvider calenderProvider)
            {
                Context = calenderProvider;
                this.UserEmailID = Context.UserEmailID;
                Authenticator = Context.Authenticator;
            }

            /// <summary>
            /// The last page fetched; HasNextPage reads only this, so it returns false until
            /// GetPageData has run once.
            /// </summary>
            private Events events;

            public override List<CalendarItem> GetPageData()
            {
                List<CalendarItem> list = new List<CalendarItem>();

                try
                {
                    // Executing the request and then storing NextPageToken on it means the next
                    // GetPageData call fetches the following page with the same request object.
                    events = GoogleHelper.InvokeApiCall(() => EventListRequest.Execute(), this);
                    if (events != null && HasNextPage())
                    {
                        EventListRequest.PageToken = events.NextPageToken;
                    }
                    if (events != null)
                    {
                        // Every event on the page gets the same TimeZone, taken from the calendar
                        // fetched once in Initialize, and the same Path, looked up by ParentID in
                        // the cache that WriteFolder fills.
                        list = events.Items.Select(f_CalendarEventEntry => new CalendarItem(this.UserEmailID, f_CalendarEventEntry)
                        {
                            ItemID = f_CalendarEventEntry.Id,
                            ItemName = f_CalendarEventEntry.Summary,
                            TimeZone = Calendar?.TimeZone,
                            ParentItemID = ProviderQuery.ParentID,
                            Path = Context.DestinationCalendarsList?.Where(c => c.Id == ProviderQuery.ParentID)?.FirstOrDefault()?.Summary

                        }).ToList();
                    }
                    return list;
                }
                catch (Exception ex)
                {
                    // Any failure, including one inside the item projection, is wrapped with
                    // ErrorCode.ZP50000.
                    throw new ProviderException("Error getting calendar page data", new Error(ErrorCode.ZP50000, ex));
                }
            }

            public override bool HasNextPage()
            {
                return events != null && events.NextPageToken != null;
            }

            public override bool Initialize(ProviderQuery ProviderQuery)
            {

                try
                {

                    EventsResource eventsResource = Context.CalendarService.Events;
                    // The calendar id comes from ParentID; the same id is used below to fetch the
                    // calendar for its time zone.
                    EventListRequest = eventsResource.List(ProviderQuery.ParentID);

                    EventListRequest.MaxResults = ProviderQuery.PageSize;
                    this.ProviderQuery = ProviderQuery;
                    Calendar = GoogleHelper.InvokeApiCall(() => Context.CalendarService.Calendars.Get(ProviderQuery.ParentID).Execute(), this);
                    if (ProviderQuery.From.HasValue)
                    {
                        // The From and To bounds are converted to UTC before being set as TimeMin
                        // and TimeMax; a missing bound leaves that side open.
                        EventListRequest.TimeMin = ProviderQuery.From.Value.ToUniversalTime();
                    }
                    if (ProviderQuery.To.HasValue)
                    {
                        EventListRequest.TimeMax = ProviderQuery.To.Value.ToUniversalTime();
                    }

                    return EventListRequest != null;
                }
                catch (Exception ex)
                {
                    throw new ProviderException("Error Initialize calendar provider", new Error(ErrorCode.ZP50000, ex));
                }


            }

        }
        #endregion

        #region Calender Implementation
        /// <summary>
        /// Fetches one event by calendar id (ParentID) and event id (ItemID) and maps its
        /// attachments and start time.
        /// </summary>
        public override CalendarItem Read(ProviderSelect ProviderSelect)
        {
            var eventsResource = CalendarService.Events;
            CalendarItem ret = null;
            Event item = null;
            try
            {
                var request = eventsResource.Get(ProviderSelect.ParentID, ProviderSelect.ItemID);
                item = GoogleHelper.InvokeApiCall(() => request.Execute(), this);
                ret = new CalendarItem(UserEmailID, item)
                {
                    ItemID = item.Id,
                    ParentItemID = ProviderSelect.ParentID
                };
                // Attachments become partial DocumentItems that carry only the file id, URL, title
                // and MIME type; HasAttachments stays at its default when the event has none.
                if (item.Attachments != null)
                {
                    ret.HasAttachments = true;
                    ret.Attachments = new List<DocumentItem>();

                    foreach (var attachment in item.Attachments)
                    {
                        ret.Attachments.Add(new DocumentItem(UserEmailID, attachment)
                        {
                            ItemID = attachment.FileId,
                            WebContentLink = attachment.FileUrl,
                            ItemName = attachment.Title,
                            MimeType = attachment.MimeType,
                            IsPartialData = true,
                            IsAttachment = true,
                        });
                    }
                }
                // The start time is chosen in order: the parsed DateTime first, then the raw
                // string, then the all-day Date. Each fallback runs only while ItemDateTime is
                // still DateTime.MinValue.
                if (item.Start.DateTime.HasValue)
                {
                    ret.ItemDateTime = item.Start.DateTime.Value;
                }
                if (ret.ItemDateTime == DateTime.MinValue && item.Start.DateTimeRaw != null)
                {
                    string RawStart = item.Start.DateTimeRaw;
                    // Keeps the date, the 'T' and eight characters of hh:mm:ss, and drops any
                    // fraction or offset. In yyyy-mm-ddThh:mm:ss+hh:mm the 'T' is at index 10, so
                    // the first 19 characters are kept and the result is local wall-clock time
                    // without its offset.
                    RawStart = RawStart.Substring(0, RawStart.IndexOf('T') + 9);
                    // Replaces the 'T' with a space before Convert.ToDateTime parses the string.
                    RawStart = RawStart.Replace('T', ' ');
                    ret.ItemDateTime = Convert.ToDateTime(RawStart);
                }
                if (ret.ItemDateTime == DateTime.MinValue && item.Start.Date != null)
                {
                    // All-day events have only a date string, which parses to midnight.
                    ret.ItemDateTime = Convert.ToDateTime(item.Start.Date);
                }
                ret.ItemName = item.Summary;
                return ret;
            }
            catch (Exception ex)
            {
                throw new ProviderException("Error reading calendar", new Error(ErrorCode.ZP50000, ex));
            }
        }
        /// <summary>
        /// Builds the CalendarService from the authenticator's credential and the configured
        /// application name, and returns this provider so calls can be chained.
        /// </summary>
        public override IProvider<CalendarItem> Initialize()
        {
            try
            {
                base.Initialize();
                // The cast assumes a service-account credential; any other credential type throws,
                // and the error comes back as a ProviderException.
                ServiceAccountCredential credential = (ServiceAccountCredential)Authenticator.Credential;
                this.CalendarService = new CalendarService(new global::Google.Apis.Services.BaseClientService.Initializer()
                {
                    ApplicationName = Authenticator.AuthenticationConfig.ApplicationName,
                    HttpClientInitializer = credential,
                });
                return this;
            }
            catch (Exception ex)
            {
                throw new ProviderException("Error Initialize calendar provider", new Error(ErrorCode.ZP50000, ex));
            }
        }

        /// <summary>
        /// Returns an iterator that is initialized but has not yet fetched anything; the first page
        /// is requested on the first GetPageData call.
        /// </summary>
        public override IPageIterator<CalendarItem> Read(ProviderQuery ProviderQuery)
        {
            CalendarIterator calendarIterator = new CalendarIterator(this);
            calendarIterator.Initialize(ProviderQuery);
            return calendarIterator;
        }

        /// <summary>
        /// Writes the wrapped Event into the calendar named by Item.ParentItemID. It tries Import
        /// first so the event keeps its iCalUID, and falls back as the catch below describes.
        /// </summary>
        public override CalendarItem Write(CalendarItem Item)
        {
            CalendarItem ret = null;
            Event item = null;
            Event createdCalendarevent = null;
            try
            {
                base.ValidateWriteItem(Item);
                item = (Event)Item.Item;

                // Only attachments with a WebViewLink are carried over, with that link used as
                // FileUrl. When Item.Attachments is null or empty, the event's own attachment list
                // is left as it was.
                if (Item.Attachments != null && Item.Attachments.Count > 0)
                {
                    List<global::Google.Apis.Calendar.v3.Data.EventAttachment> attachments = new List<global::Google.Apis.Calendar.v3.Data.EventAttachment>();
                    foreach (DocumentItem attach in Item.Attachments)
                    {
                        if (attach.WebViewLink != null)
                        {
                            attachments.Add(new global::Google.Apis.Calendar.v3.Data.EventAttachment
                            {
                                Title = attach.ItemName,
                                MimeType = attach.MimeType,
                                FileUrl = attach.WebViewLink,
                                FileId = attach.ItemID
                            });
                        }
                    }
                    item.Attachments = attachments;
                }

                try
                {
                    createdCalendarevent = ImportEvent(item, Item.ParentItemID);
                }
                catch (Exception ex)
                {
                    // The three checks below are independent, but each matches a different inner
                    // message, so for a given error at most one of them retries. An exception
                    // thrown by a retry leaves this catch and is wrapped by the outer one.
                    if (ex.Message == ErrorCode.APIInvokeFailed.ToString())
                    {
                        if (ex.InnerException?.Message == ConflictEventErrorMessage)
                        {
                            // The iCalUID already exists in the target. Clearing it and inserting
                            // instead creates a new event in ParentItemID.
                            item.ICalUID = null;
                            createdCalendarevent = InsertEvent(item, Item.ParentItemID);
                        }
                    }
                    if (ex.Message == ErrorCode.APIInvokeFailed.ToString())
                    {
                        // For this message the same import is sent again unchanged, once.
                        if (ex.InnerException?.Message == "Parameter \"calendarId\" is missing")
                        {
                            createdCalendarevent = ImportEvent(item, Item.ParentItemID);
                        }
                    }
                    // Clearing the organizer's email lets the import go ahead when the calendar
                    // owner is neither organizer nor attendee; the event object is modified in
                    // place before the retry.
                    if (ex.Message == ErrorCode.APIInvokeFailed.ToString() && ex.InnerException != null && ex.InnerException.Message != null && ex.InnerException.Message.Contains("The owner of the calendar must either be the organizer or an attendee of an event that is imported"))
                    {
                        if (item.Organizer != null && item.Organizer.Email != null)
                        {
                            item.Organizer.Email = null;
                        }
                        createdCalendarevent = ImportEvent(item, Item.ParentItemID);
                    }
                    // When none of the retries produced an event, the original import error is
                    // rethrown and wrapped by the outer catch.
                    if (createdCalendarevent == null)
                    {
                        throw ex;
                    }
                }
                if (createdCalendarevent != null)
                {
                    // ItemDateTime is copied from the input item instead of being read from the
                    // created event.
                    ret = new CalendarItem(UserEmailID, createdCalendarevent)
                    {
                        ItemDateTime = Item.ItemDateTime,
                        ItemName = createdCalendarevent.Summary,
                        ParentItemID = Item.ParentItemID,
                        ItemID = createdCalendarevent.Id,
                    };
                }

                return ret;
            }
            catch (Exception ex)
            {
                throw new ProviderException("Error writing calendar event", new Error(ErrorCode.ZP50000, ex));
            }
        }

        /// <summary>
        /// Both helpers turn on attachment support so the event's attachments are stored. They also
        /// set conference data version 1 so conference details are sent with the event instead of
        /// being dropped.
        /// </summary>
        private Event InsertEvent(Event calendarEvent, string parentItemID)
        {
            var insertRequest = CalendarService.Events.Insert(calendarEvent, parentItemID);
            insertRequest.SupportsAttachments = true;
            insertRequest.ConferenceDataVersion = 1;
            return GoogleHelper.InvokeApiCall(() => insertRequest.Execute(), this);
        }
        private Event ImportEvent(Event calendarEvent, string parentItemID)
        {
            var importrequest = CalendarService.Events.Import(calendarEvent, parentItemID);
            importrequest.SupportsAttachments = true;
            importrequest.ConferenceDataVersion = 1;
            return GoogleHelper.InvokeApiCall(() => importrequest.Execute(), this);
        }
        #endregion
        #region Folder Implementation

        /// <summary>
        /// Pages through the account's calendar list. Like CalendarIterator, it needs Initialize
        /// before GetPageData, and its HasNextPage is false until the first page has been fetched.
        /// </summary>
        public class FolderIterator : BasePageIterator<FolderItem>
        {
            private global::Google.Apis.Calendar.v3.CalendarListResource.ListRequest CalendarListRequest;
            private readonly CalendarProvider Context;
            public FolderIterator(CalendarProvider Context)
            {
                this.Context = Context;
                this.UserEmailID = this.Context.UserEmailID;
                Authenticator = this.Context.Authenticator;
            }

            private CalendarList calendarlist;

            public override List<FolderItem> GetPageData()
            {
                List<FolderItem> list = new List<FolderItem>();

                try
                {
                    calendarlist = GoogleHelper.InvokeApiCall(() => CalendarListRequest.Execute(), this);
                    if (calendarlist != null && HasNextPage())
                    {
                        CalendarListRequest.PageToken = calendarlist.NextPageToken;
                    }
                    if (calendarlist != null)
                    {
                        // Only calendars whose AccessRole is "owner" are returned. A page can
                        // therefore hold fewer entries than PageSize, or none, while more pages
                        // remain.
                        list = calendarlist.Items
                        .Where(c => c.AccessRole == "owner")
                        .Select(_calendarEntry => new FolderItem(this.Context.UserEmailID, _calendarEntry)
                        {
                            ItemID = _calendarEntry.Id,
                            Path = _calendarEntry.Summary,
                            ItemName = _calendarEntry.Summary,
                            FolderType = FolderType.Calendar
                        }).ToList();
                    }
                    return list;
                }
                catch (Exception ex)
                {
                    throw new ProviderException("Error getting calendar folder page data", new Error(ErrorCode.ZP50000, ex));
                }

            }

            public override bool HasNextPage()
            {
                return calendarlist != null && calendarlist.NextPageToken != null;
            }

            public override bool Initialize(ProviderQuery ProviderQuery)
            {

                try
                {

                    CalendarListRequest = Context.CalendarService.CalendarList.List();

                    // PageSize caps the raw entries per API page, counted before the owner filter.
                    CalendarListRequest.MaxResults = ProviderQuery.PageSize;
                    return CalendarListRequest != null;
                }
                catch (Exception ex)
                {
                    throw new ProviderException("Error Initialize calendar provider", new Error(ErrorCode.ZP50000, ex));
                }
            }
        }
        /// <summary>
        /// Reads one calendar-list entry, using ProviderSelect.ItemID as the calendar id.
        /// </summary>
        public override FolderItem ReadFolder(ProviderSelect ProviderSelect)
        {
            try
            {
                CalendarListEntry calendarEntry = GoogleHelper.InvokeApiCall(() => CalendarService.CalendarList.Get(ProviderSelect.ItemID).Execute(), this);
                return new FolderItem(UserEmailID, calendarEntry)
                {
                    ItemID = calendarEntry.Id,
                    Path = calendarEntry.Summary,
                    ItemName = calendarEntry.Summary,
                    FolderType = FolderType.Calendar
                };
            }
            catch (Exception ex)
            {
                throw new ProviderException("Error reading calendar folder", new Error(ErrorCode.ZP50000, ex));
            }
        }

        public override IPageIterator<FolderItem> ReadFolder(ProviderQuery ProviderQuery)
        {
            FolderIterator folderIterator = new FolderIterator(this);
            folderIterator.Initialize(ProviderQuery);
            return folderIterator;
        }

        /// <summary>
        /// Creates the target calendar for a source calendar-list entry. A primary source is mapped
        /// onto the destination's existing primary calendar instead of creating a new one. The
        /// source entry's list settings are then applied to the target, and any failure there is
        /// recorded as a warning.
        /// </summary>
        public override FolderItem WriteFolder(FolderItem Item)
        {
            FolderItem ret = null;
            Calendar newCalendar = null;
            CalendarListEntry SourceCalendarEntry = null;
            try
            {
                SourceCalendarEntry = (CalendarListEntry)Item.Item;


                // Collects every owned calendar once, 500 entries per request. The do-while is
                // needed because HasNextPage only becomes meaningful after GetPageData has fetched
                // a page.
                if (DestinationCalendarsList == null || DestinationCalendarsList.Count == 0)
                {
                    DestinationCalendarsList = new List<CalendarListEntry>();
                    var Iterator = ReadFolder(new ProviderQuery { PageSize = 500 });
                    do
                    {
                        DestinationCalendarsList.AddRange(Iterator.GetPageData().Select(c => c.Item).OfType<CalendarListEntry>());
                    } while (Iterator.HasNextPage());
                }

                if (DestinationCalendarsList.Count > 0)
                {
                    // A primary calendar cannot be created, so a primary source reuses the
                    // destination primary's id and properties, and no insert is made.
                    if (SourceCalendarEntry.Primary.HasValue && SourceCalendarEntry.Primary.Value == true)

                    {
                        var primaryItem = DestinationCalendarsList.Where(c => c.Primary == true).FirstOrDefault();
                        if (primaryItem != null)
                        {
                            newCalendar = new Calendar()
                            {
                                ConferenceProperties = primaryItem.ConferenceProperties,
                                Description = primaryItem.Description,
                                Location = primaryItem.Location,
                                Summary = primaryItem.Summary,
                                TimeZone = primaryItem.TimeZone,
                                Id = primaryItem.Id,
                                Kind = primaryItem.Kind,

                            };
                        }
                    }
                }

                // Reached for non-primary sources, and for a primary source when the destination
                // list has no primary entry. A new secondary calendar is created from the source's
                // summary, description, location, time zone and conference properties.
                if (newCalendar == null)
                {
                    newCalendar = new Calendar()
                    {
                        ConferenceProperties = SourceCalendarEntry.ConferenceProperties,
                        Description = SourceCalendarEntry.Description,
                        Location = SourceCalendarEntry.Location,
                        Summary = SourceCalendarEntry.Summary,
                        TimeZone = SourceCalendarEntry.TimeZone,

                    };
                    newCalendar = GoogleHelper.InvokeApiCall(() => CalendarService.Calendars.Insert(newCalendar).Execute(), this);
                }
                if (newCalendar != null)
                {
                    try
                    {
                        // Applies the source list entry, such as its display settings, to the
                        // target calendar by id. A failure here only adds a warning to
                        // Item.WarningErrors, so the folder is still returned.
                        GoogleHelper.InvokeApiCall(() => CalendarService.CalendarList.Update(SourceCalendarEntry, newCalendar.Id).Execute(), this);
                    }
                    catch (Exception ex)
                    {
                        Item.WarningErrors.Add(new Error(ErrorCode.ZP50000, ex));
                    }
                    ret = new FolderItem(UserEmailID, newCalendar)
                    {
                        ItemID = newCalendar.Id,
                        ItemName = newCalendar.Summary,
                        FolderType = FolderType.Calendar,
                        ItemDateTime = Item.ItemDateTime,
                        Path = newCalendar.Summary
                    };
                }
                return ret;
            }
            catch (Exception ex)
            {
                throw new ProviderException("Error writing calendar folder", new Error(ErrorCode.ZP50000, ex));
            }
        }
        #endregion
        private bool ReAuthenticateService()
        {
            return Authenticator.RefreshToken();
        }
    }
}
