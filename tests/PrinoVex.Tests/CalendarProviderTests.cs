using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Calendar.v3.Data;
using PrinoVex.Web.Common;
using PrinoVex.Web.Google;
using Xunit;

namespace PrinoVex.Tests
{
    public class CalendarProviderTests
    {
        private static CalendarProvider SignIn(string User) => StandIn.SignIn<CalendarProvider, CalendarItem>(User);

        /// <summary>
        /// Writes a new calendar owned by User and returns the entry the provider stored, whose
        /// ItemID later tests use as ParentID. The Europe/Berlin default is what
        /// ListsEventsInATimeWindowAcrossPages expects back on every event.
        /// </summary>
        private static FolderItem NewCalendar(CalendarProvider Provider, string User, string TimeZone = "Europe/Berlin")
        {
            return Provider.WriteFolder(new FolderItem(User, new CalendarListEntry { Summary = StandIn.Unique("Team"), TimeZone = TimeZone }));
        }

        /// <summary>
        /// AllDay puts a bare date such as "2030-03-05" into Date; otherwise the RFC 3339 text goes
        /// to DateTimeRaw unparsed. Each event gets a fresh GUID iCalUID, so two sources never
        /// share one unless a test copies it over. ParentItemID names the calendar the write should
        /// target.
        /// </summary>
        private static CalendarItem Source(string User, string CalendarID, string Start, bool AllDay = false)
        {
            EventDateTime When = AllDay ? new EventDateTime { Date = Start } : new EventDateTime { DateTimeRaw = Start };
            return new CalendarItem(User, new Event { Summary = StandIn.Unique("Meeting"), ICalUID = Guid.NewGuid() + "@prinovex.test", Start = When })
            {
                ParentItemID = CalendarID
            };
        }

        [Fact]
        public void ListsReadsAndWritesCalendars()
        {
            CalendarProvider Alice = SignIn(StandIn.Alice);
            FolderItem Created = NewCalendar(Alice, StandIn.Alice);
            NewCalendar(Alice, StandIn.Alice);

            // With PageSize 1 each page holds one calendar. The primary plus the two just created
            // gives at least three pages; more calendars may already exist for Alice, hence >=
            // rather than an exact count.
            var Pages = StandIn.AllPages(Alice.ReadFolder(new ProviderQuery { PageSize = 1 }));
            var Calendars = Pages.SelectMany(p => p).ToList();
            Assert.True(Pages.Count >= 3);
            // The primary calendar's ItemID is the user's own address.
            Assert.Contains(Calendars, c => c.ItemID == StandIn.Alice && ((CalendarListEntry)c.Item).Primary == true);
            Assert.Contains(Calendars, c => c.ItemID == Created.ItemID && c.ItemName == Created.ItemName);
            Assert.All(Calendars, c => Assert.Equal(FolderType.Calendar, c.FolderType));

            FolderItem Read = Alice.ReadFolder(new ProviderSelect(Created.ItemID));
            Assert.Equal(Created.ItemName, Read.ItemName);
            Assert.Equal("owner", ((CalendarListEntry)Read.Item).AccessRole);

            // Into Bob's account: the primary maps onto Bob's primary, a secondary is created.
            CalendarProvider Bob = SignIn(StandIn.Bob);
            // Alice's primary entry is written into Bob's account as well as her secondary.
            FolderItem Primary = Bob.WriteFolder(new FolderItem(StandIn.Bob, Alice.ReadFolder(new ProviderSelect(StandIn.Alice)).Item));
            FolderItem Secondary = Bob.WriteFolder(new FolderItem(StandIn.Bob, Read.Item));
            Assert.Equal(StandIn.Bob, Primary.ItemID);
            Assert.NotEqual(Created.ItemID, Secondary.ItemID);
            Assert.Equal(Created.ItemName, Bob.ReadFolder(new ProviderSelect(Secondary.ItemID)).ItemName);
            // The secondary copy was written without any warnings.
            Assert.Empty(Secondary.WarningErrors);
        }

        [Fact]
        public void ListsEventsInATimeWindowAcrossPages()
        {
            CalendarProvider Alice = SignIn(StandIn.Alice);
            FolderItem Calendar = NewCalendar(Alice, StandIn.Alice);
            // Two starts fall in January and one in February, so the window of 1 to 31 January
            // must return exactly the first two.
            foreach (string Start in new[] { "2030-01-10T09:00:00Z", "2030-01-20T09:00:00Z", "2030-02-15T09:00:00Z" })
            {
                Assert.Equal(Calendar.ItemID, Alice.Write(Source(StandIn.Alice, Calendar.ItemID, Start)).ParentItemID);
            }

            var Pages = StandIn.AllPages(Alice.Read(new ProviderQuery
            {
                ParentID = Calendar.ItemID,
                From = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                To = new DateTime(2030, 1, 31, 0, 0, 0, DateTimeKind.Utc),
                PageSize = 1
            }));

            // Two events at one per page make exactly two pages, so the reader must stop without
            // fetching a trailing empty page.
            Assert.Equal(2, Pages.Count);
            var Events = Pages.SelectMany(p => p).ToList();
            Assert.Equal(2, Events.Count);
            // The starts were given in UTC, yet each event reports the zone of the calendar
            // NewCalendar made.
            Assert.All(Events, e => Assert.Equal("Europe/Berlin", e.TimeZone));
            Assert.All(Events, e => Assert.Equal(Calendar.ItemID, e.ParentItemID));
        }

        [Fact]
        public void ReadsOneEventWithItsStartAndAttachments()
        {
            CalendarProvider Alice = SignIn(StandIn.Alice);
            CalendarItem Timed = Source(StandIn.Alice, StandIn.Alice, "2030-03-04T10:30:00Z");
            Timed.Attachments.Add(new DocumentItem(StandIn.Alice, null)
            {
                ItemID = "file-1", ItemName = "Agenda", MimeType = "application/pdf", WebViewLink = "https://drive.google.com/file/d/file-1/view"
            });
            CalendarItem TimedWritten = Alice.Write(Timed);
            CalendarItem AllDayWritten = Alice.Write(Source(StandIn.Alice, StandIn.Alice, "2030-03-05", AllDay: true));

            // Reading one event needs both its ID and its calendar's ID in ParentID.
            CalendarItem TimedRead = Alice.Read(new ProviderSelect(TimedWritten.ItemID) { ParentID = StandIn.Alice });
            CalendarItem AllDayRead = Alice.Read(new ProviderSelect(AllDayWritten.ItemID) { ParentID = StandIn.Alice });

            // The 10:30Z start comes back as local time, so it is converted before comparing. The
            // all-day start at 532 is compared as plain midnight of its date.
            Assert.Equal(new DateTime(2030, 3, 4, 10, 30, 0), TimedRead.ItemDateTime.ToUniversalTime());
            Assert.True(TimedRead.HasAttachments);
            DocumentItem Attachment = Assert.Single(TimedRead.Attachments);
            Assert.Equal("file-1", Attachment.ItemID);
            // The link written as WebViewLink comes back as the attachment's WebContentLink.
            Assert.Equal("https://drive.google.com/file/d/file-1/view", Attachment.WebContentLink);
            Assert.True(Attachment.IsAttachment);
            Assert.Equal(new DateTime(2030, 3, 5), AllDayRead.ItemDateTime);
            Assert.False(AllDayRead.HasAttachments);
        }

        [Fact]
        public void WritesAnotherUsersEventThroughTheOrganizerFallback()
        {
            CalendarProvider Alice = SignIn(StandIn.Alice);
            CalendarItem Written = Alice.Write(Source(StandIn.Alice, StandIn.Alice, "2030-04-01T08:00:00Z"));
            CalendarItem AtAlice = Alice.Read(new ProviderSelect(Written.ItemID) { ParentID = StandIn.Alice });
            Assert.Equal(StandIn.Alice, ((Event)AtAlice.Item).Organizer.Email);

            CalendarProvider Bob = SignIn(StandIn.Bob);
            // The copy keeps Alice's event, with her as organizer, and her ItemID, but targets
            // Bob's primary calendar. The assertions below check that Bob ends up as organizer
            // while the iCalUID is kept.
            CalendarItem Copy = new CalendarItem(StandIn.Bob, AtAlice.Item) { ItemID = AtAlice.ItemID, ParentItemID = StandIn.Bob };
            Copy.Attachments.Add(new DocumentItem(StandIn.Bob, null) { ItemID = "file-2", ItemName = "Notes", WebViewLink = "https://drive.google.com/file/d/file-2/view" });
            // This attachment has no link; only file-2 survives the write, per the Assert.Single
            // below.
            Copy.Attachments.Add(new DocumentItem(StandIn.Bob, null) { ItemID = "file-3", ItemName = "No link" });
            CalendarItem AtBob = Bob.Write(Copy);

            Event Stored = (Event)Bob.Read(new ProviderSelect(AtBob.ItemID) { ParentID = StandIn.Bob }).Item;
            Assert.Equal(StandIn.Bob, Stored.Organizer.Email);
            Assert.Equal(((Event)AtAlice.Item).ICalUID, Stored.ICalUID);
            Assert.Equal("file-2", Assert.Single(Stored.Attachments).FileId);
        }

        [Fact]
        public void InsertsIntoTheTargetCalendarWhenTheIdentifierExists()
        {
            // The first copy is deleted (cancelled), so importing its iCalUID again is refused.
            CalendarProvider Alice = SignIn(StandIn.Alice);
            FolderItem Calendar = NewCalendar(Alice, StandIn.Alice);
            CalendarItem First = Source(StandIn.Alice, Calendar.ItemID, "2030-06-01T08:00:00Z");
            ((Event)First.Item).Status = "cancelled";
            Alice.Write(First);
            CalendarItem Second = Source(StandIn.Alice, Calendar.ItemID, "2030-06-02T08:00:00Z");
            ((Event)Second.Item).ICalUID = ((Event)First.Item).ICalUID;

            // The first event's iCalUID was already used, yet the write must still land in the
            // target calendar and carry the second event's summary.
            CalendarItem Written = Alice.Write(Second);

            Assert.Equal(Calendar.ItemID, Written.ParentItemID);
            Assert.Equal(((Event)Second.Item).Summary, Alice.Read(new ProviderSelect(Written.ItemID) { ParentID = Calendar.ItemID }).ItemName);
        }

        [Fact]
        public void WritesSeveralEventsAtOnce()
        {
            CalendarProvider Alice = SignIn(StandIn.Alice);
            // Each source gets an ItemID of "source-" plus its index, and the batch result is
            // keyed by those IDs rather than by the IDs the server assigns.
            List<CalendarItem> Items = new[] { "2030-05-01T08:00:00Z", "2030-05-02T08:00:00Z" }
                .Select((Start, i) => { var Item = Source(StandIn.Alice, StandIn.Alice, Start); Item.ItemID = "source-" + i; return Item; })
                .ToList();

            Dictionary<string, CalendarItem> Written = Alice.Write(Items);

            Assert.Equal(new[] { "source-0", "source-1" }, Written.Keys.OrderBy(k => k));
            // The expected name falls back to the event summary when the source item has no
            // ItemName of its own.
            Assert.Equal(Items[1].ItemName ?? ((Event)Items[1].Item).Summary, Written["source-1"].ItemName);
            Assert.NotNull(Alice.Read(new ProviderSelect(Written["source-0"].ItemID) { ParentID = StandIn.Alice }));
        }
    }
}
