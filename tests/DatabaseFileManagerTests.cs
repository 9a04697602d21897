/*
 * Tests DatabaseFileManager against files put under a DeviceFolder's Root, which the manager
 * treats as the device's files. The tests cover copies in both directions with their BeforeCopy,
 * FileCopyProgress and AfterCopy events, cancellation and failures. They also cover
 * case-insensitive lookup of the handheld's files, detection of the running handheld application,
 * file kinds, sync version checks and shrinking. Each copy test calls CreateTemporaryDatabaseFile
 * before copying, and the copies then read or write LocalFilePath. Failures surface as
 * IrisSyncException carrying the IrisSyncState of the step that failed.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Text;
using Iris.SyncProvider;
using Iris.SyncProvider.Events;
using Iris.SyncProvider.SyncServices;
using Xunit;

namespace Iris.Tests
{
    public class DatabaseFileManagerTests
    {
        [Fact]
        public void CopiesAFileFromTheDeviceAndBackRaisingTheEvents()
        {
            using (DeviceFolder device = new DeviceFolder())
            using (DatabaseFileManager fm = new DatabaseFileManager())
            {
                // With 900000 bytes, the expected list below holds three progress events per copy,
                // at 44, 88 and 100.
                string content = new string('x', 900000);
                device.Put("Program Files/IrisPda/IrisPda.sdf", content);
                List<string> events = new List<string>();
                fm.BeforeCopy += (s, e) => events.Add(e.Direction + " " + e.FileSize);
                fm.FileCopyProgress += (s, e) => events.Add(e.State + " " + e.Processed);
                fm.AfterCopy += (s, e) => events.Add("after");
                // Sets LocalFilePath, which both copies below use as their Win32 end.
                fm.CreateTemporaryDatabaseFile(DbPlatform.SqlCe);

                // The requested path differs from the stored one in case and in separators, so the
                // copy must match device paths without regard to case.
                Assert.True(fm.CopyFromPdaToWin32ToLocalFilePath(@"\program files\IRISPDA\irispda.sdf"));
                Assert.Equal(content, File.ReadAllText(fm.LocalFilePath));
                // The extra byte makes the file copied back differ from the one read, so the
                // device copy and the 900001 size in BeforeCopy show that the local edit
                // travelled.
                File.AppendAllText(fm.LocalFilePath, "y");
                Assert.True(fm.CopyFromWin32ToPda(@"\Program Files\IrisPda\Copy.sdf"));

                Assert.Equal(content + "y", File.ReadAllText(Path.Combine(device.Root, "Program Files/IrisPda/Copy.sdf")));
                // BeforeCopy gives the direction and byte count, and each FileCopyProgress gives
                // the state and Processed. AfterCopy follows the last progress event at 100, and
                // the same steps repeat for the copy back.
                Assert.Equal(new[] { "FromPdaToWin32 900000", "CopyingDatabaseToWin32 44", "CopyingDatabaseToWin32 88",
                    "CopyingDatabaseToWin32 100", "after", "FromWin32ToPda 900001", "CopyingDatabaseToPDA 44",
                    "CopyingDatabaseToPDA 88", "CopyingDatabaseToPDA 100", "after" }, events);
            }
        }

        [Fact]
        public void ACancelFromFileCopyProgressStopsTheCopy()
        {
            using (DeviceFolder device = new DeviceFolder())
            using (DatabaseFileManager fm = new DatabaseFileManager())
            {
                device.Put("IrisPda.sdf", new string('x', 900000));
                bool after = false;
                // The first progress event for a file of this size carries 44 (see the first
                // test), so this handler cancels at once.
                fm.FileCopyProgress += (s, e) => e.Cancel = e.Processed > 40;
                fm.AfterCopy += (s, e) => after = true;
                fm.CreateTemporaryDatabaseFile(DbPlatform.SQLite);

                // A cancelled copy returns false rather than throwing, skips AfterCopy and leaves
                // the local file at 0 bytes.
                Assert.False(fm.CopyFromPdaToWin32ToLocalFilePath(@"\IrisPda.sdf"));
                Assert.False(after);
                Assert.Equal(0, new FileInfo(fm.LocalFilePath).Length);
            }
        }

        [Fact]
        public void ACopyFailsWhenTheDeviceCannotOpenOrWriteTheFile()
        {
            using (DeviceFolder device = new DeviceFolder())
            using (DatabaseFileManager fm = new DatabaseFileManager())
            {
                fm.CreateTemporaryDatabaseFile(DbPlatform.SqlCe);
                // Nothing was put on the device, so reading fails with the copying-to-Win32 state,
                // and no local file is left behind.
                IrisSyncException error = Assert.Throws<IrisSyncException>(() => fm.CopyFromPdaToWin32ToLocalFilePath(@"\IrisPda.sdf"));
                Assert.Equal(IrisSyncState.CopyingDatabaseToWin32, error.SyncState);
                Assert.False(File.Exists(fm.LocalFilePath));

                // Gives the upload something to send; the target folder does not exist on the
                // device, so creating the file there fails with the message below.
                File.WriteAllText(fm.LocalFilePath, new string('x', 100000));
                error = Assert.Throws<IrisSyncException>(() => fm.CopyFromWin32ToPda(@"\No folder\IrisPda.sdf"));
                Assert.Equal("Error creating the file on the device (error 2).", error.Message);

                // A full device storage takes fewer bytes than it is given.
                Process.Start("ln", "-s /dev/full " + Path.Combine(device.Root, "IrisPda.sdf")).WaitForExit();
                // Writes through the link fail, and the exception carries the copying-to-PDA
                // state; the step needs a Unix host with ln and /dev/full.
                error = Assert.Throws<IrisSyncException>(() => fm.CopyFromWin32ToPda(@"\IrisPda.sdf"));
                Assert.Equal(IrisSyncState.CopyingDatabaseToPDA, error.SyncState);
            }
        }

        [Fact]
        public void FindsTheDeviceFilesWhateverTheirCase()
        {
            using (DeviceFolder device = new DeviceFolder())
            {
                device.Put("Program Files/IRISPDA/irispda.EXE", "");
                device.Put("Program Files/IRISPDA/IrisPda.sdf", "");
                device.Put("Program Files/IRISPDA/ErrorLog.TXT", "");
                device.Put("Program Files/IRISPDA/textphrases.txt", "");
                string path = "";

                // With an empty path and the database on the device the kind is SQLCEWindows,
                // whereas null with no device gives NotFound in a later test.
                Assert.Equal(DatabaseFileManager.DataFileMode.SQLCEWindows, DatabaseFileManager.DataFileIsAvailable(""));
                // Each Find call overwrites path; the database and error log come back with
                // backslashes and the device's own casing.
                Assert.True(DatabaseFileManager.FindDatabaseInMobile(ref path));
                Assert.Equal(@"\Program Files\IRISPDA\IrisPda.sdf", path);
                Assert.True(DatabaseFileManager.FindAppPathInMobile(ref path));
                // The application folder comes back with forward slashes, unlike the file paths
                // around it.
                Assert.Equal("/Program Files/IRISPDA", path);
                Assert.True(DatabaseFileManager.FindErrorlogInMobile(ref path));
                Assert.Equal(@"\Program Files\IRISPDA\ErrorLog.TXT", path);
                Assert.True(DatabaseFileManager.FindTextPhrasesInMobile(ref path));
                // The name keeps the found folder's casing but spells the file as TextPhrases.txt,
                // whatever its case on the device.
                Assert.Equal("/Program Files/IRISPDA/TextPhrases.txt", DatabaseFileManager.TextPhrasesDeviceFileName);

                // With no cache yet the one-argument search fails. The overload given true creates
                // the cache folders and returns a path built from the folder as passed, in its
                // casing.
                Assert.False(DatabaseFileManager.FindMapCacheInMobile(ref path));
                Assert.True(DatabaseFileManager.FindMapCacheInMobile(@"\Program Files\IrisPda", ref path, true));
                Assert.Equal(@"\Program Files\IrisPda\GMap.NET\TileDBv3\en\Data.sdf", path);
                // The folders land inside the existing IRISPDA folder, so the given IrisPda was
                // matched to it without regard to case.
                Assert.True(Directory.Exists(Path.Combine(device.Root, "Program Files/IRISPDA/GMap.NET/TileDBv3/en")));
                device.Put("Program Files/IRISPDA/GMap.NET/TileDBv3/en/data.sdf", "");
                // Once the file exists, the plain search finds it and reports its real casing.
                Assert.True(DatabaseFileManager.FindMapCacheInMobile(ref path));
                Assert.Equal(@"\Program Files\IRISPDA\GMap.NET\TileDBv3\en\data.sdf", path);
            }
        }

        [Fact]
        public void WithoutADeviceNothingIsFoundOrCopied()
        {
            // With the folder built from false, every lookup below is expected to fail, and
            // TextPhrasesDeviceFileName is empty.
            using (new DeviceFolder(false))
            using (DatabaseFileManager fm = new DatabaseFileManager())
            {
                string path = "";
                Assert.Equal(DatabaseFileManager.DataFileMode.NotFound, DatabaseFileManager.DataFileIsAvailable(null));
                Assert.False(DatabaseFileManager.FindDatabaseInMobile());
                Assert.False(DatabaseFileManager.FindMapCacheInMobile("", ref path, true));
                Assert.Equal("", DatabaseFileManager.TextPhrasesDeviceFileName);
                Assert.False(DatabaseFileManager.MobileAppIsRunningWithRapi());
                fm.CreateTemporaryDatabaseFile(DbPlatform.SqlCe);
                // A copy here fails the same way as with a missing file, with the copying-to-Win32
                // state.
                IrisSyncException error = Assert.Throws<IrisSyncException>(() => fm.CopyFromPdaToWin32ToLocalFilePath(@"\IrisPda.sdf"));
                Assert.Equal(IrisSyncState.CopyingDatabaseToWin32, error.SyncState);
            }
        }

        [Fact]
        public void TellsTheFileKindsByTheirExtension()
        {
            // The kind comes from the extension alone, compared with case: none of these files is
            // created, and a.SDF is not recognised.
            Assert.Equal(DatabaseFileManager.DataFileMode.SQLCEFile, DatabaseFileManager.DataFileIsAvailable("a.sdf"));
            Assert.Equal(DatabaseFileManager.DataFileMode.SQLiteFile, DatabaseFileManager.DataFileIsAvailable("a.db3"));
            Assert.Equal(DatabaseFileManager.DataFileMode.NotFound, DatabaseFileManager.DataFileIsAvailable("a.SDF"));
        }

        [Fact]
        public void TellsWhetherTheHandheldApplicationRuns()
        {
            using (DeviceFolder device = new DeviceFolder())
            {
                string database = Path.Combine(device.Root, "IrisPda.sdf");
                // Without a cfg file beside the database, the application counts as not running.
                Assert.False(DatabaseFileManager.MobileAppIsRunning(UploadMode.Upload, database));
                device.Put("IrisPda.cfg", "ImageSync=1\nApplicationClosedSafely=0\n");
                // ApplicationClosedSafely=0 counts as running in Upload mode only; AndroidFolder
                // mode gives false for the same file.
                Assert.True(DatabaseFileManager.MobileAppIsRunning(UploadMode.Upload, database));
                Assert.False(DatabaseFileManager.MobileAppIsRunning(UploadMode.AndroidFolder, database));
                // With the flag set to 1, the application counts as closed.
                device.Put("IrisPda.cfg", "ApplicationClosedSafely=1\n");
                Assert.False(DatabaseFileManager.MobileAppIsRunning(UploadMode.Upload, database));

                // Every window is looked at, the first one too; the handheld's title is matched as a prefix.
                device.Put("windows.txt", "Taskbar\nStart\n");
                Assert.False(DatabaseFileManager.MobileAppIsRunningWithRapi());
                device.Put("windows.txt", "Iris PDA\nStart\n");
                Assert.True(DatabaseFileManager.MobileAppIsRunningWithRapi());
                device.Put("windows.txt", "Taskbar\nStart\nIris PDA - Plants\n");
                Assert.True(DatabaseFileManager.MobileAppIsRunningWithRapi());
            }
        }

        [Fact]
        public void ChecksTheSyncVersionsAndShrinks()
        {
            // The .sdf file is opened through the SqlCe platform; the using block closes its
            // connection before the sizes are read.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sdf");
            using (DbConnection conn = SqlDbHelper.CreateDbConnection(DbPlatform.SqlCe, path))
            {
                conn.Open();
                Execute(conn, "CREATE TABLE SysConfig_CF (SysKey TEXT, SysValue TEXT); CREATE TABLE Filler (Text TEXT)");
                // A missing PDADBVER row counts as an incompatible device database, the same as
                // the lower value 3.6.3.
                Assert.Equal(SyncVersionResult.DeviceDatabaseIncompatible, DatabaseFileManager.IsSameSyncVersion("3.4.0", conn));
                Execute(conn, "INSERT INTO SysConfig_CF VALUES ('PDADBVER', '3.6.3')");
                Assert.Equal(SyncVersionResult.DeviceDatabaseIncompatible, DatabaseFileManager.IsSameSyncVersion("3.4.0", conn));
                Execute(conn, "UPDATE SysConfig_CF SET SysValue = '3.6.4'");
                // With 3.6.4 on the device, software version 3.4.0 passes, while the two-part 3.4
                // is reported as an incompatible software version.
                Assert.Equal(SyncVersionResult.Ok, DatabaseFileManager.IsSameSyncVersion("3.4.0", conn));
                Assert.Equal(SyncVersionResult.SoftwareVerIncompatible, DatabaseFileManager.IsSameSyncVersion("3.4", conn));
                // About 500000 bytes written and then deleted leave free pages in the file, so its
                // size falls only when it is compacted.
                Execute(conn, "INSERT INTO Filler VALUES ('" + new string('x', 500000) + "'); DELETE FROM Filler");
            }

            long size = new FileInfo(path).Length;
            // Shrink given SQLite leaves this file's size unchanged, while SqlServerCe compacts it
            // to under a tenth.
            DatabaseFileManager.Shrink(DbPlatform.SQLite, path);
            Assert.Equal(size, new FileInfo(path).Length);
            DatabaseFileManager.Shrink(DbPlatform.SqlServerCe, path);
            Assert.True(new FileInfo(path).Length < size / 10);
        }

        /// <summary>
        /// Runs a batch without results; the calls above put two statements in one string and rely
        /// on both being executed.
        /// </summary>
        internal static void Execute(DbConnection conn, string sql)
        {
            using (DbCommand cmd = SqlDbHelper.CreateCommand(conn, sql))
                cmd.ExecuteNonQuery();
        }
    }
}
