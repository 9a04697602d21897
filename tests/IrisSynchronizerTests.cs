/*
 * Tests IrisSynchronizer installing handheld databases and synchronizing their changes with the
 * server database. Each test instance gets its own temp folder, and NewSynchronizer records every
 * before, progress, after and finished event so tests can assert the exact sequence. Install
 * creates a handheld database for collection 7 in that folder, or passes an empty path when file
 * is null, which the device mode uses to write into the device folder. Query, also used by the
 * other test classes, opens a database file of any platform and returns its rows as comma-joined
 * values separated by semicolons. The tests cover each install target, the upload of changed rows
 * into a basket, column comparison with the API, and the error and cancel paths.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using FieldTools;
using Iris.SyncProvider;
using Iris.SyncProvider.SyncServices;
using Xunit;

namespace Iris.Tests
{
    public class IrisSynchronizerTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so every test gets a fresh folder.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly List<string> _events = new List<string>();

        private IrisSynchronizer NewSynchronizer()
        {
            IrisSynchronizer sync = new IrisSynchronizer();
            sync.BeforeSynchronizing += (s, e) => _events.Add("before");
            // State and message are joined with a space, so an empty message leaves a trailing
            // space, as in the code table events.
            sync.Progress += (s, e) => _events.Add(e.State + " " + e.Message);
            // Records how many download changes were applied, 4 for the install test.
            sync.AfterSynchronizing += (s, e) => _events.Add("after " + e.Statistics.DownloadChangesApplied);
            sync.ProcessFinished += (s, e) => _events.Add("finished " + e.CancelledOrFailed);
            return sync;
        }

        private string Install(UploadMode mode, ImageSyncMode images, string file = "IrisPda.sdf")
        {
            string path = file == null ? "" : Path.Combine(_folder, file);
            using (IrisSynchronizer sync = NewSynchronizer())
                Assert.Equal(SyncResult.Ok, sync.InstallDatabase("anna", 7, 1033, images, mode, path));
            return path;
        }

        internal static string Query(DbPlatform platform, string path, string sql)
        {
            using (DbConnection conn = SqlDbHelper.CreateDbConnection(platform, path))
            {
                conn.Open();
                List<string> values = new List<string>();
                foreach (System.Data.DataRow row in SqlDbHelper.ExecuteDataTable(conn, sql).Rows)
                    values.Add(string.Join(",", row.ItemArray));
                return string.Join(";", values);
            }
        }

        [Fact]
        public void InstallsADatabaseInAFolderWithImages()
        {
            using (new ServerDatabase())
            {
                // LangConfig is static, so each test sets the mode it needs.
                LangConfig.UseMultiLanguage = true;
                string path = Install(UploadMode.Upload, ImageSyncMode.WithImages);

                // With images, the first plant keeps its 2-byte photo, while the second has none.
                Assert.Equal("1,Rosa,2;2,Tulipa,", Query(DbPlatform.SqlCe, path, "SELECT PlantId, PlantName, LENGTH(Photo) FROM Plant_CF"));
                Assert.Equal("COLLECTIONID,7;PDADBVER,3.6.4", Query(DbPlatform.SqlCe, path, "SELECT * FROM SysConfig_CF ORDER BY SysKey"));
                // With multi-language on, the server name "South|Sud" is cut to "South" and the
                // code list entry to "Tree".
                Assert.Equal("1,North;2,South", Query(DbPlatform.SqlCe, path, "SELECT * FROM Garden_CF"));
                Assert.Equal("1,Tree", Query(DbPlatform.SqlCe, path, "SELECT * FROM CodeList_CF"));
                // In upload mode a config file with the image setting is written next to the
                // database, and no licence file.
                Assert.Equal("ImageSync=1", File.ReadAllText(Path.Combine(_folder, "IrisPda.cfg")).Trim());
                Assert.False(File.Exists(Path.Combine(_folder, LicenceFileManager.LicenceFileName)));
                // Two progress events per plant, one for each of the three code tables, then after
                // with 4 changes applied and a finished flag of False.
                Assert.Equal(new[] { "before", "CreateNewDatabase 1 of 2 plants copied", "CreateNewDatabase 2 of 2 plants copied",
                    "SynchronizingCodeTables ", "SynchronizingCodeTables ", "SynchronizingCodeTables ", "after 4", "finished False" }, _events);
            }
        }

        [Fact]
        public void InstallsOnTheDeviceAndForAndroidWithoutImagesOrLanguageStripping()
        {
            using (new ServerDatabase())
            using (DeviceFolder device = new DeviceFolder())
            {
                // With multi-language off, the SQLite install keeps "South|Sud" whole.
                LangConfig.UseMultiLanguage = false;
                device.Put("Program Files/IrisPda/IrisPda.exe", "");
                // With no file the database goes to the device folder as IrisPda.sdf, read back
                // below.
                Install(UploadMode.WinCeDevice, ImageSyncMode.WithoutImages, null);
                string path = Install(UploadMode.AndroidFolder, ImageSyncMode.WithoutImages, "IrisPda.db3");

                Assert.Equal("1,7,1,1,Rosa,,False;2,7,2,1,Tulipa,,False", Query(DbPlatform.SqlCe, Path.Combine(device.Root, "Program Files/IrisPda/IrisPda.sdf"), "SELECT * FROM Plant_CF"));
                Assert.Equal("1,North;2,South|Sud", Query(DbPlatform.SQLite, path, "SELECT * FROM Garden_CF"));
                // Neither device nor Android mode writes the config file.
                Assert.False(File.Exists(Path.Combine(_folder, "IrisPda.cfg")));
            }
        }

        [Fact]
        public void SynchronizesChangedRowsIntoANewBasketAndRefreshesTheCodeTables()
        {
            using (ServerDatabase server = new ServerDatabase())
            using (DeviceFolder device = new DeviceFolder())
            {
                LangConfig.UseMultiLanguage = true;
                device.Put("Program Files/IrisPda/IrisPda.exe", "");
                Install(UploadMode.WinCeDevice, ImageSyncMode.WithoutImages, null);
                string path = Path.Combine(device.Root, "Program Files/IrisPda/IrisPda.sdf");
                // Marks one plant changed and renames every garden on the handheld, so the sync
                // must restore them from the server.
                Query(DbPlatform.SqlCe, path, "UPDATE Plant_CF SET PlantName = 'Rosa canina', Changed = 1 WHERE PlantId = 1; UPDATE Garden_CF SET GardenName = 'Old'");

                using (IrisSynchronizer sync = NewSynchronizer())
                {
                    Assert.Equal(SyncResult.Ok, sync.Synchronize("anna", 7, SyncMode.Normal, true, UploadMode.WinCeDevice, ""));
                    // Only the one changed plant is uploaded.
                    Assert.Equal(1, sync.RecordsUploaded);
                }

                // The server gets basket 1 for collection 7, not yet handled, holding the changed
                // plant.
                Assert.Equal("1,7,False", Query(DbPlatform.SQLite, ServerDatabase.File, "SELECT BasketId, CollectionId, Handled FROM Basket"));
                Assert.Equal("1,1,Rosa canina", Query(DbPlatform.SQLite, ServerDatabase.File, "SELECT BasketId, PlantId, PlantName FROM InboxPlant"));
                // The device records the basket as pending, clears every Changed flag and gets the
                // server's garden names back.
                Assert.Equal("1,False", Query(DbPlatform.SqlCe, path, "SELECT * FROM CollectionBasket_CF"));
                Assert.Equal("0", Query(DbPlatform.SqlCe, path, "SELECT SUM(Changed) FROM Plant_CF"));
                Assert.Equal("1,North;2,South", Query(DbPlatform.SqlCe, path, "SELECT * FROM Garden_CF"));
                Assert.Contains("SynchronizingInboxTables 1 of 1 changed rows sent", _events);

                // The basket is pending until the server handles it.
                Assert.Throws<IrisInboxNotCommitedException>(() => NewSynchronizer().Synchronize("anna", 7, SyncMode.Normal, true, UploadMode.WinCeDevice, ""));
                // Marking the basket handled lets the next sync go ahead.
                server.Execute("UPDATE Basket SET Handled = 1");
                Assert.Equal(SyncResult.Ok, NewSynchronizer().Synchronize("anna", 7, SyncMode.Normal, true, UploadMode.WinCeDevice, ""));
                // A new synchronizer reports no uploaded records before it syncs.
                Assert.Equal(0, new IrisSynchronizer().RecordsUploaded);

                // A sync whose file does not get back to the device has failed.
                IrisSynchronizer cancelling = NewSynchronizer();
                // Cancelling only the copy back to the device turns the whole sync into Failed
                // rather than Cancelled.
                cancelling.FileManager.FileCopyProgress += (s, e) => e.Cancel = e.State == IrisSyncState.CopyingDatabaseToPDA;
                Assert.Equal(SyncResult.Failed, cancelling.Synchronize("anna", 7, SyncMode.Normal, true, UploadMode.WinCeDevice, ""));
            }
        }

        [Fact]
        public void ComparesTheDeviceColumnsWithTheIrisApi()
        {
            using (ServerDatabase server = new ServerDatabase())
            {
                StringBuilder result = new StringBuilder();
                // Returns the number of differing columns and appends a line for each; a column
                // added on the server gives 1.
                Assert.Equal(0, new IrisSynchronizer().CompareDatabaseColumns("anna", 7, result));
                server.Execute("ALTER TABLE Garden_CF ADD COLUMN Area INT");
                Assert.Equal(1, new IrisSynchronizer().CompareDatabaseColumns("anna", 7, result));
                Assert.Equal("Garden_CF.Area: not in the device database", result.ToString().Trim());
            }
        }

        [Fact]
        public void StopsOnEachErrorPathOfASync()
        {
            using (ServerDatabase server = new ServerDatabase())
            {
                // Each call below stops at a different check before any data moves.
                string path = Install(UploadMode.Upload, ImageSyncMode.WithoutImages);
                IrisSynchronizer sync = NewSynchronizer();
                // An unknown user, Install mode through Synchronize, a missing file and a
                // collection other than the database's each throw their own exception.
                Assert.Throws<UnauthorizedAccessException>(() => sync.InstallDatabase("bob", 7, 0, ImageSyncMode.WithoutImages, UploadMode.Upload, path));
                Assert.Throws<InvalidOperationException>(() => sync.Synchronize("anna", 7, SyncMode.Install, false, UploadMode.Upload, path));
                Assert.Throws<IrisDatabaseNotFoundException>(() => sync.Synchronize("anna", 7, SyncMode.Normal, false, UploadMode.Upload, path + "x"));
                Assert.Throws<IrisInboxDifferentCollectionException>(() => sync.Synchronize("anna", 8, SyncMode.Normal, false, UploadMode.Upload, path));

                // Changed rows are needed for the sync to reach the inbox stage, where the handler
                // cancels it.
                Query(DbPlatform.SqlCe, path, "UPDATE Plant_CF SET Changed = 1");
                sync.Progress += (s, e) => e.Cancel = e.State == IrisSyncState.SynchronizingInboxTables;
                Assert.Equal(SyncResult.Cancelled, sync.Synchronize("anna", 7, SyncMode.Normal, false, UploadMode.Upload, path));

                IrisSynchronizer cancelling = new IrisSynchronizer();
                // Cancelling in BeforeSynchronizing stops an install before it starts.
                cancelling.BeforeSynchronizing += (s, e) => e.Cancel = true;
                Assert.Equal(SyncResult.Cancelled, cancelling.InstallDatabase("anna", 7, 0, ImageSyncMode.WithoutImages, UploadMode.Upload, path));

                // Changing the stored handheld version makes the sync throw, although this
                // synchronizer still holds its cancelling handler.
                Query(DbPlatform.SqlCe, path, "UPDATE SysConfig_CF SET SysValue = '3.6.3' WHERE SysKey = 'PDADBVER'");
                IrisSyncException error = Assert.Throws<IrisSyncException>(() => sync.Synchronize("anna", 7, SyncMode.Normal, false, UploadMode.Upload, path));
                Assert.Equal("The handheld database version is not compatible.", error.Message);
            }
        }
    }
}
