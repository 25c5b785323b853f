/*
 * Checks ContactProvider against live test accounts, each signed in through StandIn.SignIn.
 * Contacts get unique titles from StandIn.Unique so runs do not collide. The tests write contacts
 * with and without a fixed photo, list them a page at a time, read single ones back, copy them and
 * groups into another account, and check the ItemID each write returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Contacts;
using PrinoVex.Web.Common;
using PrinoVex.Web.Google;
using Xunit;

namespace PrinoVex.Tests
{
    public class ContactProviderTests
    {
        private static readonly byte[] Photo = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4, 5 };

        private static ContactProvider SignIn(string User) => StandIn.SignIn<ContactProvider, ContactItem>(User);

        /// <summary>
        /// Writes one contact and returns the written item; later reads use its ItemID.
        /// </summary>
        private static ContactItem NewContact(ContactProvider Provider, string User, byte[] Photobytes = null)
        {
            return Provider.Write(new ContactItem(User, new Contact { Title = StandIn.Unique("Contact") }) { Photobytes = Photobytes });
        }

        [Fact]
        public void ListsContactsPageByPageWithPhotos()
        {
            // Carol's contacts are written by this test alone.
            ContactProvider Carol = SignIn(StandIn.Carol);
            // The window opens a second early and closes a minute late, so it covers exactly the
            // contacts written by this test.
            DateTime From = DateTime.UtcNow.AddSeconds(-1);
            ContactItem WithPhoto = NewContact(Carol, StandIn.Carol, Photo);
            NewContact(Carol, StandIn.Carol);
            NewContact(Carol, StandIn.Carol);

            // Three contacts with PageSize 2 give a full first page of 2 and one more on the next.
            var Pages = StandIn.AllPages(Carol.Read(new ProviderQuery { PageSize = 2, From = From, To = DateTime.UtcNow.AddMinutes(1) }));

            var Contacts = Pages.SelectMany(p => p).ToList();
            Assert.Equal(2, Pages[0].Count);
            Assert.Equal(3, Contacts.Count);
            Assert.Equal(Photo, Contacts.Single(c => c.ItemID == WithPhoto.ItemID).Photobytes);
            Assert.All(Contacts.Where(c => c.ItemID != WithPhoto.ItemID), c => Assert.Null(c.Photobytes));
        }

        [Fact]
        public void ReadsOneContactWithAndWithoutPhoto()
        {
            ContactProvider Alice = SignIn(StandIn.Alice);
            ContactItem WithPhoto = NewContact(Alice, StandIn.Alice, Photo);
            ContactItem WithoutPhoto = NewContact(Alice, StandIn.Alice);

            // Reading by ItemID must bring the photo back only for the contact written with one.
            ContactItem ReadWith = Alice.Read(new ProviderSelect(WithPhoto.ItemID));
            ContactItem ReadWithout = Alice.Read(new ProviderSelect(WithoutPhoto.ItemID));

            Assert.Equal(WithPhoto.ItemName, ReadWith.ItemName);
            Assert.Equal(Photo, ReadWith.Photobytes);
            Assert.Null(ReadWithout.Photobytes);
            // A contact without a photo reads back with no warnings.
            Assert.Empty(ReadWithout.WarningErrors);
        }

        [Fact]
        public void WritesContactsIntoAnotherAccount()
        {
            ContactProvider Alice = SignIn(StandIn.Alice);
            // The contact is read back first, so Source carries the item and photo as the provider
            // returns them.
            ContactItem Source = Alice.Read(new ProviderSelect(NewContact(Alice, StandIn.Alice, Photo).ItemID));
            ContactProvider Bob = SignIn(StandIn.Bob);

            // The contact read from Alice's account is written under Bob with its photo copied
            // across.
            ContactItem Written = Bob.Write(new ContactItem(StandIn.Bob, Source.Item) { Photobytes = Source.Photobytes });
            // The batch result is keyed by each input's ItemID ("a", "b"), not by the new ids.
            Dictionary<string, ContactItem> Several = Bob.Write(new List<ContactItem>
            {
                new ContactItem(StandIn.Bob, new Contact { Title = "First" }) { ItemID = "a" },
                new ContactItem(StandIn.Bob, new Contact { Title = "Second" }) { ItemID = "b" }
            });

            // The new id names the target account in its contacts path.
            Assert.Contains("/contacts/" + StandIn.Bob + "/", Written.ItemID);
            ContactItem AtBob = Bob.Read(new ProviderSelect(Written.ItemID));
            Assert.Equal(Source.ItemName, AtBob.ItemName);
            Assert.Equal(Photo, AtBob.Photobytes);
            Assert.Equal("Second", Bob.Read(new ProviderSelect(Several["b"].ItemID)).ItemName);
            // An item for Alice written through Bob's provider fails with ProviderException.
            Assert.Throws<ProviderException>(() => Bob.Write(new ContactItem(StandIn.Alice, new Contact { Title = "Elsewhere" })));
        }

        [Fact]
        public void ListsReadsAndWritesGroups()
        {
            ContactProvider Alice = SignIn(StandIn.Alice);
            string Title = StandIn.Unique("Group");
            FolderItem Created = Alice.WriteFolder(new FolderItem(StandIn.Alice, new Group { Title = Title }));

            var Groups = StandIn.AllPages(Alice.ReadFolder(new ProviderQuery { PageSize = 50 })).SelectMany(p => p).ToList();
            FolderItem Read = Alice.ReadFolder(new ProviderSelect(Created.ItemID));
            // A fresh sign-in writing the same group title gets back the existing group's id
            // instead of a duplicate.
            FolderItem Again = SignIn(StandIn.Alice).WriteFolder(new FolderItem(StandIn.Alice, new Group { Title = Title }));
            // Reusing the group object read from Alice creates a copy in Bob's account.
            FolderItem AtBob = SignIn(StandIn.Bob).WriteFolder(new FolderItem(StandIn.Bob, Read.Item));

            Assert.Contains(Groups, g => g.ItemID == Created.ItemID && g.ItemName == Title && g.FolderType == FolderType.Contacts);
            Assert.Equal(Title, Read.ItemName);
            Assert.Equal(Created.ItemID, Again.ItemID);
            Assert.Equal(Title, AtBob.ItemName);
            Assert.Contains("/groups/" + StandIn.Bob + "/", AtBob.ItemID);
        }
    }
}
