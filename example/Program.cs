// Uses both libraries as a caller would: signs in as the test domain's admin, lists the users
// with what GetUserMetaData finds, then writes a document, an event and a contact into one
// user's account and lists them back. Run it through stubs/google-standin.sh (see README).
using System;
using System.Linq;
using System.Text;
using Google.Apis.Calendar.v3.Data;
using Google.Contacts;
using PrinoVex.Web.Common;
using PrinoVex.Web.Google;

// Admin signs in to list users and is the admin ID in every config; User is the account whose data
// is written and read back.
const string Admin = "admin@prinovex.test";
const string User = "alice@prinovex.test";

// Builds a config for one user. default(AuthenticationType) is 0, which names no member. The
// scopes are the five scope lists joined in order, and the certificate path is null when
// GOOGLE_STANDIN_P12 is unset.
AuthenticationConfig Config(string UserID) => new AuthenticationConfig(default(AuthenticationType))
    .SetAdminID(Admin)
    .SetUserID(UserID)
    .SetApplicationName("PrinoVex example")
    .SetScope(GoogleConstant.ReadUserScopes.Concat(GoogleConstant.ReadEmailScopes).Concat(GoogleConstant.WriteCalendarScopes)
        .Concat(GoogleConstant.WriteContactsScopes).Concat(GoogleConstant.WriteDocumentScopes).ToArray())
    .SetSelectedWorkloads(new[] { "Email", "Calendar", "Document", "Contact" })
    .SetServiceAccount(new ServiceAccount
    {
        ServiceAccountID = "migration@prinovex-test.iam.gserviceaccount.com",
        CertificateFile = new CertificateFile { Path = Environment.GetEnvironmentVariable("GOOGLE_STANDIN_P12") }
    });

UserProvider Users = new UserProvider();
Users.SetAuthenticator(new GoogleAuthenticator().Initialize(Config(Admin))).Initialize();
// A page size of 3 makes more than three users span several pages. The do-while reads a page
// before asking HasNextPage, so a single page is still printed.
IPageIterator<UserItem> UserPages = Users.Read(new ProviderQuery { PageSize = 3, SelectFields = new[] { "users", "nextPageToken" } });
Console.WriteLine("Users:");
do
{
    foreach (UserItem Item in UserPages.GetPageData())
    {
        // Makes one GetUserMetaData call for each listed user.
        UserMetaData Meta = Users.GetUserMetaData(Item);
        UserAppMetaData Apps = Meta.UserAppMetaData;
        Console.WriteLine($"  {Item.UserEmailID,-22} {Item.FirstName} {Item.LastName}: active={Meta.IsActive} mail={Apps.Email.Enabled} " +
            $"calendar={Apps.Calendar.Enabled} documents={Apps.Document.Enabled} contacts={Apps.Contact.Enabled}");
    }
} while (UserPages.HasNextPage());

DocumentProvider Documents = new DocumentProvider();
Documents.SetAuthenticator(new GoogleAuthenticator().Initialize(Config(User))).Initialize();
Documents.Write(new DocumentItem(User, new Google.Apis.Drive.v3.Data.File())
{
    ItemName = "Welcome.txt", MimeType = "text/plain", FileData = Encoding.UTF8.GetBytes("Hello from the example")
});
Console.WriteLine($"Documents of {User}:");
// Prints only the first page of the result; the event and contact listings below do the same.
foreach (DocumentItem Item in Documents.Read(new ProviderQuery()).GetPageData())
{
    Console.WriteLine($"  {Item.ItemName} ({Item.SizeEstimate} bytes): {Encoding.UTF8.GetString(Documents.ReadSamllFileData(Item.ItemID, null))}");
}

CalendarProvider Calendars = new CalendarProvider();
Calendars.SetAuthenticator(new GoogleAuthenticator().Initialize(Config(User))).Initialize();
// ParentItemID names the calendar by the user's address. A new GUID gives this run's event its own
// iCalUID.
Calendars.Write(new CalendarItem(User, new Event
{
    Summary = "Migration kick-off", ICalUID = Guid.NewGuid() + "@prinovex.test",
    Start = new EventDateTime { DateTimeRaw = "2030-01-15T09:00:00Z" }
}) { ParentItemID = User });
Console.WriteLine($"Events of {User} in January 2030:");
// From 1 January to 1 February spans all of January, so the event written for the 15th falls
// inside.
foreach (CalendarItem Item in Calendars.Read(new ProviderQuery { ParentID = User, From = new DateTime(2030, 1, 1), To = new DateTime(2030, 2, 1) }).GetPageData())
{
    Console.WriteLine($"  {Item.ItemName} ({((Event)Item.Item).Start.DateTimeRaw}, time zone {Item.TimeZone})");
}

ContactProvider Contacts = new ContactProvider();
Contacts.SetAuthenticator(new GoogleAuthenticator().Initialize(Config(User))).Initialize();
Contacts.Write(new ContactItem(User, new Contact { Title = "Grace Hopper" }));
Console.WriteLine($"Contacts of {User}:");
foreach (ContactItem Item in Contacts.Read(new ProviderQuery { PageSize = 50 }).GetPageData())
{
    // The u format prints yyyy-MM-dd HH:mm:ssZ from the value as it is, without converting it to
    // UTC.
    Console.WriteLine($"  {Item.ItemName} (updated {Item.ItemDateTime:u})");
}
