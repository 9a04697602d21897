/*
 * Sets up the database connection and reads the user, collection, optional upload mode, file and
 * image flag from the command line. With one IrisSynchronizer it then compares database columns,
 * installs or syncs, printing each event. The exit code is 0 for success, 1 for a result other
 * than Ok and 2 for an exception caught inside the try.
 */
using System;
using System.Text;
using Corema.Data.Rules;
using Iris.SyncProvider;

namespace SyncExample
{
    /// <summary>
    /// Installs, syncs or compares a handheld database and prints the events:
    ///   SyncExample install|sync|compare user collection [WinCeDevice|Upload|AndroidFolder [file [images]]]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            DbConfig.InitDbConn();
            int collection = int.Parse(args[2]);
            // Enum.Parse throws on a name that is not an UploadMode member; this and a bad
            // collection number happen before the try, so they end the program instead of giving
            // exit code 2.
            UploadMode mode = args.Length > 3 ? (UploadMode)Enum.Parse(typeof(UploadMode), args[3]) : UploadMode.WinCeDevice;
            string file = args.Length > 4 ? args[4] : string.Empty;
            // Images are synced only when a file argument comes before "images".
            ImageSyncMode images = args.Length > 5 && args[5] == "images" ? ImageSyncMode.WithImages : ImageSyncMode.WithoutImages;

            // The try sits inside the using, so the synchronizer is disposed on every return,
            // including the catch's.
            using (IrisSynchronizer sync = new IrisSynchronizer())
            try
            {
                sync.BeforeSynchronizing += (s, e) => Console.WriteLine("BeforeSynchronizing");
                sync.Progress += (s, e) => Console.WriteLine("Progress {0} {1}% {2}", e.State, e.Processed, e.Message);
                sync.AfterSynchronizing += (s, e) => Console.WriteLine("AfterSynchronizing: {0} code rows downloaded, {1} applied, {2} failed",
                    e.Statistics.TotalChangesDownloaded, e.Statistics.DownloadChangesApplied, e.Statistics.DownloadChangesFailed);
                sync.ProcessFinished += (s, e) => Console.WriteLine("ProcessFinished, cancelled or failed: " + e.CancelledOrFailed);

                if (args[0] == "compare")
                {
                    StringBuilder differences = new StringBuilder();
                    Console.WriteLine("{0} differences", sync.CompareDatabaseColumns(args[1], collection, differences));
                    Console.Write(differences);
                    return 0;
                }

                // Any first argument other than install or compare, not only sync, runs a normal
                // synchronization.
                SyncResult result = args[0] == "install"
                    ? sync.InstallDatabase(args[1], collection, 1033, images, mode, file)
                    : sync.Synchronize(args[1], collection, SyncMode.Normal, true, mode, file);
                Console.WriteLine("Result: {0}, records uploaded: {1}, error details: {2}", result, sync.RecordsUploaded, sync.ErrorDetails);
                return result == SyncResult.Ok ? 0 : 1;
            }
            catch (Exception error)
            {
                Console.WriteLine("{0}: {1}", error.GetType().Name, error.Message);
                return 2;
            }
        }
    }
}
