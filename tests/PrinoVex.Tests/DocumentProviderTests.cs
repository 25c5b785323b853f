/*
 * Checks DocumentProvider against live Drive accounts signed in through StandIn.SignIn, optionally
 * with permission copying turned on. WriteFile and WriteFolder create uniquely named items, and
 * the tests read them back by id, list them a page or a date window at a time, and move data in
 * whole or in chunks. Deletion and trashing go straight through DriveServiceObj, which sets up the
 * missing and trashed cases. Some accounts are written by a single test only, so their listings
 * can be counted exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Google.Apis.Drive.v3.Data;
using PrinoVex.Web.Common;
using PrinoVex.Web.Google;
using Xunit;
using File = Google.Apis.Drive.v3.Data.File;

namespace PrinoVex.Tests
{
    public class DocumentProviderTests
    {
        private const string FolderType = "application/vnd.google-apps.folder";
        private const string GoogleDocument = "application/vnd.google-apps.document";
        /// <summary>
        /// Native Google documents are read back with this Word MIME type.
        /// </summary>
        private const string Docx = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

        /// <summary>
        /// With MigratePermissions set, writes also carry the sharing found on the source metadata.
        /// </summary>
        private static DocumentProvider SignIn(string User, bool MigratePermissions = false) =>
            StandIn.SignIn<DocumentProvider, DocumentItem>(User, new ProviderUserContext { IsMigratePermission = MigratePermissions });

        /// <summary>
        /// Writes Text as UTF-8 under a unique .txt name. Metadata lets a caller set dates, parents
        /// or permissions on the new file.
        /// </summary>
        private static DocumentItem WriteFile(DocumentProvider Provider, string User, string Text, File Metadata = null, string MimeType = "text/plain")
        {
            return Provider.Write(new DocumentItem(User, Metadata ?? new File())
            {
                ItemName = StandIn.Unique("File") + ".txt",
                FileData = Encoding.UTF8.GetBytes(Text),
                MimeType = MimeType
            });
        }

        private static FolderItem WriteFolder(DocumentProvider Provider, string User, File Metadata)
        {
            // The folder MIME type is what makes Drive create a folder rather than a file.
            Metadata.MimeType = FolderType;
            return Provider.WriteFolder(new FolderItem(User, Metadata) { ItemName = Metadata.Name ?? StandIn.Unique("Folder") });
        }

        [Fact]
        public void ReadsMetadataAndSmallFileData()
        {
            DocumentProvider Alice = SignIn(StandIn.Alice);
            DocumentItem Plain = WriteFile(Alice, StandIn.Alice, "hello drive");
            DocumentItem Native = WriteFile(Alice, StandIn.Alice, "native body", MimeType: GoogleDocument);

            DocumentItem PlainRead = Alice.Read(new ProviderSelect(Plain.ItemID));
            DocumentItem NativeRead = Alice.Read(new ProviderSelect(Native.ItemID));

            Assert.Equal(Plain.ItemName, PlainRead.ItemName);
            // 11 is the UTF-8 byte count of "hello drive".
            Assert.Equal(11, PlainRead.SizeEstimate);
            Assert.Equal("text/plain", PlainRead.MimeType);
            Assert.Equal(Docx, NativeRead.MimeType);
            Assert.Equal("hello drive", Encoding.UTF8.GetString(Alice.ReadSamllFileData(Plain.ItemID, null)));
            // A native document is downloaded by passing its reported MIME type, which makes it
            // come back as an export.
            Assert.Equal("native body", Encoding.UTF8.GetString(Alice.ReadSamllFileData(Native.ItemID, NativeRead.MimeType)));
        }

        [Fact]
        public void FailedDownloadsAreNotReturnedAsData()
        {
            // The file is gone (deleted after it was listed), so Drive answers 404.
            DocumentProvider Alice = SignIn(StandIn.Alice);
            // The file is read before deletion, so its metadata and size are still available for
            // the chunk below.
            DocumentItem Gone = Alice.Read(new ProviderSelect(WriteFile(Alice, StandIn.Alice, "gone soon").ItemID));
            Alice.DriveServiceObj.Files.Delete(Gone.ItemID).Execute();
            // Chunk size 1024 covers the whole file in one chunk.
            ChunkData Chunk = new ChunkData(1024, Gone.SizeEstimate);

            // A 404 from Drive must surface as ProviderException and never come back as file
            // bytes.
            Assert.Throws<ProviderException>(() => Alice.ReadSamllFileData(Gone.ItemID, null));
            Assert.Throws<ProviderException>(() => Alice.ReadChunk(Gone, ref Chunk));
        }

        [Fact]
        public void ListsOwnFilesPageByPageWithAndWithoutAWindow()
        {
            // Carol's Drive is written by this test alone.
            DocumentProvider Carol = SignIn(StandIn.Carol);
            // Only this file is dated inside the January 2020 window below.
            DocumentItem Old = WriteFile(Carol, StandIn.Carol, "old", new File { ModifiedTimeDateTimeOffset = new DateTimeOffset(2020, 1, 5, 12, 0, 0, TimeSpan.Zero) });
            DocumentItem New1 = WriteFile(Carol, StandIn.Carol, "one");
            DocumentItem New2 = WriteFile(Carol, StandIn.Carol, "two");
            // The folder, the trashed file and the file shared by Alice must all stay out of
            // Carol's listing.
            WriteFolder(Carol, StandIn.Carol, new File());
            DocumentItem Trashed = WriteFile(Carol, StandIn.Carol, "gone");
            // Trashing goes through the Drive service directly, not through the provider.
            Carol.DriveServiceObj.Files.Update(new File { Trashed = true }, Trashed.ItemID).Execute();
            WriteFile(SignIn(StandIn.Alice, true), StandIn.Alice, "shared", new File
            {
                Permissions = new List<Permission> { new Permission { Type = "user", Role = "writer", EmailAddress = StandIn.Carol } }
            });

            // Three own files with PageSize 2 give exactly two pages.
            var Pages = StandIn.AllPages(Carol.Read(new ProviderQuery { PageSize = 2 }));
            var Window = StandIn.AllPages(Carol.Read(new ProviderQuery { From = new DateTime(2020, 1, 1), To = new DateTime(2020, 1, 31) }));

            Assert.Equal(2, Pages.Count);
            // Both sides are sorted, so page order does not matter.
            Assert.Equal(new[] { Old.ItemID, New1.ItemID, New2.ItemID }.OrderBy(i => i), Pages.SelectMany(p => p).Select(d => d.ItemID).OrderBy(i => i));
            Assert.Equal(Old.ItemID, Window.SelectMany(p => p).Single().ItemID);
        }

        [Fact]
        public void WritesSmallFilesIntoAnotherDriveReplacingTheOldCopy()
        {
            DocumentProvider Bob = SignIn(StandIn.Bob);
            DocumentItem First = WriteFile(Bob, StandIn.Bob, "first");

            // Writing with the old ItemID and name replaces the file: a new id comes back and the
            // old one stops resolving.
            DocumentItem Second = Bob.Write(new DocumentItem(StandIn.Bob, new File())
            {
                ItemID = First.ItemID, ItemName = First.ItemName, FileData = Encoding.UTF8.GetBytes("second"), MimeType = "text/plain"
            });
            // Batch results are keyed by the input ItemIDs "x" and "y".
            Dictionary<string, DocumentItem> Several = Bob.Write(new List<DocumentItem>
            {
                new DocumentItem(StandIn.Bob, new File()) { ItemID = "x", ItemName = "x.txt", FileData = new byte[] { 1 } },
                new DocumentItem(StandIn.Bob, new File()) { ItemID = "y", ItemName = "y.txt", FileData = new byte[] { 2, 3 } }
            });

            // A whole file written in one call reports IsEOF.
            Assert.True(Second.IsEOF);
            Assert.Equal("second", Encoding.UTF8.GetString(Bob.ReadSamllFileData(Second.ItemID, null)));
            Assert.Throws<ProviderException>(() => Bob.Read(new ProviderSelect(First.ItemID)));
            Assert.Equal(2, Bob.Read(new ProviderSelect(Several["y"].ItemID)).SizeEstimate);
            // Writing into another user's Drive fails with ProviderException.
            Assert.Throws<ProviderException>(() => Bob.Write(new DocumentItem(StandIn.Alice, new File()) { ItemName = "z", FileData = new byte[1] }));
        }

        [Fact]
        public void WritesAndReadsALargeFileInChunks()
        {
            DocumentProvider Bob = SignIn(StandIn.Bob);
            // 26 bytes, a to z, so three 10-byte chunks leave 6 bytes in the last one.
            byte[] Content = Enumerable.Range(0, 26).Select(i => (byte)('a' + i)).ToArray();
            DateTime Modified = new DateTime(2021, 6, 1, 8, 0, 0, DateTimeKind.Utc);
            // IsPartialData only opens an upload and returns its ChunkUploadURL; no data is sent
            // yet.
            DocumentItem Started = Bob.Write(new DocumentItem(StandIn.Bob, new File())
            {
                ItemName = "large.bin", IsPartialData = true, ItemDateTime = Modified
            });
            Assert.False(string.IsNullOrEmpty(Started.ChunkUploadURL));
            Assert.False(Started.IsEOF);

            List<bool> Results = new List<bool>();
            for (long Offset = 0; Offset < Content.Length; Offset += 10)
            {
                // EndOffset is inclusive: chunks span 0–9, 10–19 and 20–25, since Min(30, 26) - 1
                // = 25.
                ChunkData Chunk = new ChunkData(10, Content.Length)
                {
                    StartOffset = Offset,
                    EndOffset = Math.Min(Offset + 10, Content.Length) - 1,
                    FileData = Content.Skip((int)Offset).Take(10).ToArray()
                };
                Results.Add(Bob.WriteChunk(Started, ref Chunk));
            }

            // Only the final chunk reports completion.
            Assert.Equal(new[] { false, false, true }, Results);
            DocumentItem Written = Bob.Read(new ProviderSelect(Started.ItemID));
            Assert.Equal(Content.Length, Written.SizeEstimate);
            // The ItemDateTime given when the upload started is kept as the file's modified time.
            Assert.Equal(Modified, Written.ItemDateTime.ToUniversalTime());

            List<byte> Read = new List<byte>();
            for (int Index = 0; Index < 3; Index++)
            {
                // Only ChunkIndex is set; the test expects ReadChunk to fill in StartOffset, the
                // data and IsEOF.
                ChunkData Chunk = new ChunkData(10, Written.SizeEstimate) { ChunkIndex = Index };
                Assert.True(Bob.ReadChunk(Written, ref Chunk));
                Assert.Equal(Index * 10, Chunk.StartOffset);
                Assert.Equal(Index == 2, Chunk.IsEOF);
                Read.AddRange(Chunk.FileData);
            }
            Assert.Equal(Content, Read.ToArray());
        }

        [Fact]
        public void ReadsSmallAndNativeFilesInOneChunk()
        {
            DocumentProvider Alice = SignIn(StandIn.Alice);
            DocumentItem Small = Alice.Read(new ProviderSelect(WriteFile(Alice, StandIn.Alice, "tiny").ItemID));
            DocumentItem Native = Alice.Read(new ProviderSelect(WriteFile(Alice, StandIn.Alice, "exported", MimeType: GoogleDocument).ItemID));

            // A chunk size larger than either file means each is read in one chunk.
            ChunkData SmallChunk = new ChunkData(1024, Small.SizeEstimate);
            ChunkData NativeChunk = new ChunkData(1024, Native.SizeEstimate);

            Assert.True(Alice.ReadChunk(Small, ref SmallChunk));
            Assert.True(Alice.ReadChunk(Native, ref NativeChunk));
            Assert.Equal("tiny", Encoding.UTF8.GetString(SmallChunk.FileData));
            Assert.True(SmallChunk.IsEOF);
            Assert.Equal("exported", Encoding.UTF8.GetString(NativeChunk.FileData));
            // 8 is the byte length of "exported".
            Assert.Equal(8, Native.SizeEstimate);
        }

        [Fact]
        public void CarriesPermissionsOnWrite()
        {
            // The folder's sharing is inherited by what is written into it; the source's sharing
            // then adds Dave, turns Carol into a reader and drops Alice.
            DocumentProvider Bob = SignIn(StandIn.Bob, true);
            // The folder is shared with Carol as writer and Alice as reader.
            FolderItem Shared = WriteFolder(Bob, StandIn.Bob, new File
            {
                Permissions = new List<Permission>
                {
                    new Permission { Type = "user", Role = "writer", EmailAddress = StandIn.Carol },
                    new Permission { Type = "user", Role = "reader", EmailAddress = StandIn.Alice }
                }
            });
            // The two given permissions plus one more: three in all.
            Assert.Equal(3, ((File)Shared.Item).Permissions.Count);

            // The source sharing lists StandIn.Admin as owner, Carol as reader and Dave as writer.
            DocumentItem Written = WriteFile(Bob, StandIn.Bob, "shared", new File
            {
                Parents = new List<string> { Shared.ItemID },
                Permissions = new List<Permission>
                {
                    new Permission { Type = "user", Role = "owner", EmailAddress = StandIn.Admin },
                    new Permission { Type = "user", Role = "reader", EmailAddress = StandIn.Carol },
                    new Permission { Type = "user", Role = "writer", EmailAddress = StandIn.Dave }
                }
            });

            // A source with no sharing drops every inherited one.
            DocumentItem Private = WriteFile(Bob, StandIn.Bob, "private", new File { Parents = new List<string> { Shared.ItemID } });

            var Permissions = ((File)Bob.Read(new ProviderSelect(Written.ItemID)).Item).Permissions.ToDictionary(p => p.EmailAddress, p => p.Role);
            // Bob ends up as owner instead of StandIn.Admin, Carol drops to reader, Dave is added
            // and Alice is removed.
            Assert.Equal(new Dictionary<string, string> { [StandIn.Bob] = "owner", [StandIn.Carol] = "reader", [StandIn.Dave] = "writer" }, Permissions);
            Assert.Empty(Written.WarningErrors);
            // Only Bob's own permission is left on the file written without sharing.
            Assert.Equal(new[] { StandIn.Bob }, ((File)Bob.Read(new ProviderSelect(Private.ItemID)).Item).Permissions.Select(p => p.EmailAddress));
        }

        [Fact]
        public void ReadsListsAndWritesFolders()
        {
            // Dave's folders are written by this test alone; the child is dated before its parent.
            DocumentProvider Dave = SignIn(StandIn.Dave);
            DateTimeOffset Modified = new DateTimeOffset(2019, 3, 3, 3, 0, 0, TimeSpan.Zero);
            // Each level is created one day earlier than its parent, so creation order is the
            // reverse of the tree.
            FolderItem Top = WriteFolder(Dave, StandIn.Dave, new File { ModifiedTimeDateTimeOffset = Modified, CreatedTimeDateTimeOffset = DateTimeOffset.UtcNow });
            FolderItem Child = WriteFolder(Dave, StandIn.Dave, new File { Parents = new List<string> { Top.ItemID }, CreatedTimeDateTimeOffset = DateTimeOffset.UtcNow.AddDays(-1) });
            FolderItem Grandchild = WriteFolder(Dave, StandIn.Dave, new File { Parents = new List<string> { Child.ItemID }, CreatedTimeDateTimeOffset = DateTimeOffset.UtcNow.AddDays(-2) });

            // "root" resolves to the user's actual root folder.
            FolderItem Root = Dave.ReadFolder(new ProviderSelect("root"));
            FolderItem TopRead = Dave.ReadFolder(new ProviderSelect(Top.ItemID));
            // The first page is expected to list parent before child, whatever the creation dates.
            List<string> Order = Dave.ReadFolder(new ProviderQuery { PageSize = 1 }).GetPageData().Select(f => f.ItemID).ToList();

            Assert.True(Root.IsRootFolder);
            Assert.False(TopRead.IsRootFolder);
            Assert.Equal(Root.ItemID, TopRead.ParentItemID);
            // The modified time given at creation is kept on the returned item.
            Assert.Equal(Modified, ((File)Top.Item).ModifiedTimeDateTimeOffset);
            Assert.Equal(new[] { Top.ItemID, Child.ItemID, Grandchild.ItemID }, Order);
        }

        [Fact]
        public void ListsSharedDrivesAndTheirFolders()
        {
            DocumentProvider Alice = SignIn(StandIn.Alice);
            // The folder is created at the top of the shared drive "drive-sales".
            FolderItem InDrive = WriteFolder(Alice, StandIn.Alice, new File { DriveId = "drive-sales", Parents = new List<string> { "drive-sales" } });

            List<FolderItem> Drives = Alice.GetDriveList();
            // ContentType "DriveID=drive-sales" limits the folder listing to that shared drive.
            List<FolderItem> Folders = StandIn.AllPages(Alice.ReadFolder(new ProviderQuery { ContentType = "DriveID=drive-sales" })).SelectMany(p => p).ToList();

            Assert.Equal(new[] { "Legal", "Operations", "Sales" }, Drives.Select(d => d.ItemName).OrderBy(n => n));
            Assert.Contains(Folders, f => f.ItemID == InDrive.ItemID);
            // The SupportsAllDrives=true content type lets the read reach the shared drive item,
            // which is then flagged IsSharedDriveItem.
            Assert.True(Alice.ReadFolder(new ProviderSelect(InDrive.ItemID) { ContentType = "SupportsAllDrives=true" }).IsSharedDriveItem);
        }
    }
}
