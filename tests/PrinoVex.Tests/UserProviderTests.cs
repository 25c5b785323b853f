/*
 * Tests UserProvider against the StandIn users. It covers token retrieval and refresh, paged
 * listing in email order, single reads with admin detection, per-service metadata, and failure for
 * an unknown user. Each test signs in afresh through StandIn.SignIn, so no provider state carries
 * between tests.
 */
using System.Linq;
using PrinoVex.Web.Common;
using PrinoVex.Web.Google;
using Xunit;

namespace PrinoVex.Tests
{
    public class UserProviderTests
    {
        /// <summary>
        /// Users are read through a provider signed in as StandIn.Admin.
        /// </summary>
        private static UserProvider AdminProvider() => StandIn.SignIn<UserProvider, UserItem>(StandIn.Admin);

        [Fact]
        public void SignInGetsATokenForTheConfiguredUser()
        {
            // Authenticate must succeed before Token is checked, and RefreshToken is then expected
            // to succeed too.
            GoogleAuthenticator Authenticator = (GoogleAuthenticator)new GoogleAuthenticator().Initialize(StandIn.Config(StandIn.Alice));

            Assert.True(Authenticator.Authenticate());
            Assert.Equal(StandIn.Alice, Authenticator.UserEmailID);
            Assert.False(string.IsNullOrEmpty(Authenticator.Token));
            Assert.True(Authenticator.RefreshToken());
        }

        [Fact]
        public void ListsUsersPageByPageInEmailOrder()
        {
            // With PageSize 2 and six users the listing takes three pages. The fields request each
            // user's email, name and admin and suspended flags, plus nextPageToken.
            var Iterator = AdminProvider().Read(new ProviderQuery
            {
                PageSize = 2,
                SelectFields = new[] { "users(primaryEmail,name,isAdmin,suspended)", "nextPageToken" }
            });

            var Pages = StandIn.AllPages(Iterator);

            Assert.Equal(3, Pages.Count);
            var Users = Pages.SelectMany(p => p).ToList();
            Assert.Equal(6, Users.Count);
            // Compares the listed order with the same emails sorted, so one user out of order
            // across pages fails the test.
            Assert.Equal(Users.Select(u => u.UserEmailID).OrderBy(e => e), Users.Select(u => u.UserEmailID));
            UserItem Alice = Users.Single(u => u.UserEmailID == StandIn.Alice);
            Assert.Equal("Alice", Alice.FirstName);
            Assert.Equal("Archer", Alice.LastName);
        }

        [Fact]
        public void ReadsOneUserAndTellsAdminsApart()
        {
            UserProvider Provider = AdminProvider();

            UserItem Alice = Provider.Read(new ProviderSelect(StandIn.Alice));
            UserItem Admin = Provider.Read(new ProviderSelect(StandIn.Admin));

            Assert.Equal(StandIn.Alice, Alice.UserEmailID);
            Assert.False(Provider.IsAdminUser(Alice));
            Assert.True(Provider.IsAdminUser(Admin));
            // Lists every user with no PageSize, checking that IsAdminUser also picks the admin
            // out of a listing and not only from a single read.
            Assert.Contains(StandIn.Admin, StandIn.AllPages(Provider.Read(new ProviderQuery { SelectFields = new[] { "users", "nextPageToken" } }))
                .SelectMany(p => p).Where(Provider.IsAdminUser).Select(u => u.UserEmailID));
        }

        [Fact]
        public void UserMetaDataReportsEachService()
        {
            UserProvider Provider = AdminProvider();

            // Only the email is needed to ask for metadata, so the second constructor argument is
            // null.
            UserMetaData Alice = Provider.GetUserMetaData(new UserItem(StandIn.Alice, null));
            UserMetaData Carol = Provider.GetUserMetaData(new UserItem(StandIn.Carol, null));
            UserMetaData Dave = Provider.GetUserMetaData(new UserItem(StandIn.Dave, null));

            Assert.True(Alice.IsUserExists);
            Assert.True(Alice.IsActive);
            Assert.True(Alice.UserAppMetaData.Email.Enabled);
            Assert.True(Alice.UserAppMetaData.Calendar.Enabled);
            Assert.True(Alice.UserAppMetaData.Document.Enabled);
            Assert.True(Alice.UserAppMetaData.Contact.Enabled);

            // Carol has email disabled but documents and contacts enabled; her calendar is not
            // checked.
            Assert.False(Carol.UserAppMetaData.Email.Enabled);
            Assert.True(Carol.UserAppMetaData.Document.Enabled);
            Assert.True(Carol.UserAppMetaData.Contact.Enabled);

            // Dave exists but is inactive, which shows IsUserExists and IsActive are reported
            // separately.
            Assert.True(Dave.IsUserExists);
            Assert.False(Dave.IsActive);
        }

        [Fact]
        public void UnknownUserFails()
        {
            // An unknown user fails both when the admin reads it and when it is used to sign in,
            // where SignIn itself throws.
            Assert.Throws<ProviderException>(() => AdminProvider().Read(new ProviderSelect("nobody@prinovex.test")));
            Assert.Throws<ProviderException>(() => StandIn.SignIn<UserProvider, UserItem>("nobody@prinovex.test"));
        }
    }
}
