/*
 * Drives GMapFileTransferManager, which downloads map tiles for an area, processes them into a
 * cache file and copies the results into the device folder, reporting through ProgressChanged and
 * StageCompleted events. Run routes both events into one shared list and blocks until an event
 * containing a given text arrives, failing after 60 seconds with the collected events as the
 * message. The constructor gives each test a random collection id and points the GMaps cache at a
 * temp folder shared by the whole class; Dispose deletes that collection's local folder. The last
 * test drives the static progress helpers directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GMap.NET;
using GMap.NET.MapProviders;
using Iris.SyncProvider;
using IrisMobileSync;
using IrisPda.Data;
using Xunit;

namespace Iris.Tests
{
    public class GMapFileTransferManagerTests : IDisposable
    {
        /// <summary>
        /// At zooms 10, 11 and 12 this area spans 1, 2 and 4 tiles, as the first test asserts.
        /// </summary>
        private static readonly RectLatLng Area = new RectLatLng(59.95, 10.70, 0.1, 0.05);
        /// <summary>
        /// Both event handlers write here and may fire on other threads, so Add locks it; tests
        /// that run the manager twice clear it in between.
        /// </summary>
        private readonly List<string> _events = new List<string>();
        /// <summary>
        /// Static, so it is computed once for the process and every test of the class uses the same
        /// cache folder.
        /// </summary>
        private static readonly string _cache = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public GMapFileTransferManagerTests()
        {
            // A random id puts each test's local and device files under their own collection
            // folder, which Dispose removes.
            MapSettings.CollectionId = new Random().Next(100000, 999999);
            GMaps.Instance.CacheLocation = _cache;
        }

        /// <summary>
        /// Runs the manager until an event whose text holds last, and returns the events.
        /// </summary>
        private List<string> Run(Action<GMapFileTransferManager> start, string last, Action<GMapFileTransferManager> onProgress = null)
        {
            // Add sets this event when the awaited text arrives; the manager is disposed only
            // after that wait.
            ManualResetEvent done = new ManualResetEvent(false);
            using (GMapFileTransferManager manager = new GMapFileTransferManager())
            {
                // Progress events can run onProgress, which lets a test act mid-run, such as
                // cancelling; it is not run for the event that ends the wait.
                manager.ProgressChanged += (s, e) => Add("progress " + e.Stage + " " + e.StatusText, last, done, () => onProgress?.Invoke(manager));
                manager.StageCompleted += (s, e) => Add("stage " + e.Stage + " " + e.StatusText, last, done, null);
                start(manager);
                // On a timeout the assertion message is every event so far, one per line.
                Assert.True(done.WaitOne(60000), string.Join("\n", _events));
            }
            // Returns the field itself rather than a copy.
            return _events;
        }

        private void Add(string text, string last, ManualResetEvent done, Action then)
        {
            lock (_events)
                _events.Add(text);
            // Matching is by substring; the event that matches sets done and skips then.
            if (text.Contains(last))
                done.Set();
            else if (then != null)
                then();
        }

        private void Export(GMapFileTransferManager manager, int maxZoom, bool doNotTransferToDevice)
        {
            // The minimum zoom is always 10, so maxZoom picks the depth; doNotTransferToDevice
            // ends the export after processing.
            manager.StartFullDownloadAsync(Area, new MapSettings(), new MapSetting { MinZoom = 10, MaxZoom = maxZoom },
                BlankMapProvider.Instance, _cache, doNotTransferToDevice);
        }

        [Fact]
        public void ExportsTheAreasTilesToTheDevice()
        {
            using (DeviceFolder device = new DeviceFolder())
            {
                // The export writes its tile database and settings file next to this executable.
                device.Put("Program Files/IrisPda/IrisPda.exe", "");
                // A second start while the first export runs changes nothing in it.
                Run(m => { Export(m, 12, false); Export(m, 10, false); }, "stage Completed");

                // The expected text is built from the projection's tile list for each zoom, then
                // pinned to 1, 2 and 4 tiles, so it checks both the projection and the export.
                string expected = string.Join(";", new[] { 10, 11, 12 }.Select(z => z + "," + BlankMapProvider.Instance.Projection.GetAreaTileList(Area, z, 0).Count));
                Assert.Equal("10,1;11,2;12,4", expected);
                // Counts the device's SQL CE tiles per zoom in the same "zoom,count;" form.
                Assert.Equal(expected, IrisSynchronizerTests.Query(DbPlatform.WinMo, Path.Combine(device.Root, "Program Files/IrisPda/GMap.NET/TileDBv3/en/Data.sdf"),
                    "SELECT Zoom, COUNT(*) FROM Tiles GROUP BY Zoom"));
                Assert.Contains("<MaxZoom>12</MaxZoom>", File.ReadAllText(Path.Combine(device.Root, "Program Files/IrisPda/MapSettings.xml")));
                Assert.Contains(_events, e => e.StartsWith("stage FileDownload Map download Completed! Duration: "));
                Assert.Contains("stage FileTransfer File transfer is completed!", _events);

                // After the settings file is deleted, a transfer-only run must copy it back
                // without any download stage.
                File.Delete(Path.Combine(device.Root, "Program Files/IrisPda/MapSettings.xml"));
                _events.Clear();
                Run(m => m.StartFileTransferAsync(false), "stage Completed");
                Assert.True(File.Exists(Path.Combine(device.Root, "Program Files/IrisPda/MapSettings.xml")));
                Assert.DoesNotContain(_events, e => e.Contains("FileDownload"));
            }
        }

        [Fact]
        public void EndsAfterProcessingOrFailsWithoutADevice()
        {
            // DeviceFolder(false) sets the device variable but never creates its folder, so no
            // device is found.
            using (DeviceFolder device = new DeviceFolder(false))
            {
                Run(m => Export(m, 10, true), "stage FileProcessingMonitor");
                // The half second gives any late transfer or failure event time to reach the list.
                Thread.Sleep(500);
                Assert.DoesNotContain(_events, e => e.Contains("FileTransfer") || e.Contains("Failed"));
                // Processing still writes the mobile cache file for the collection.
                Assert.True(File.Exists(Iris.Synchronizer.GMapCacheSync.MobileCacheFileName(MapSettings.CollectionId)));

                // The transfer alone then fails at once with a progress event saying no device is
                // connected.
                Run(m => m.StartFileTransferAsync(false), "progress Failed No device is connected.");
            }
        }

        [Fact]
        public void ACancelStopsTheDownload()
        {
            // Zooms up to 16 give enough tiles for the download to still be running when the first
            // progress event calls Cancel; the canceled FileDownload stage is the last event
            // recorded.
            Run(m => Export(m, 16, false), "stage FileDownload", m => m.Cancel());
            Assert.StartsWith("stage FileDownload Map download Canceled! Overall progress: ", _events[_events.Count - 1]);

            // A cancel while the tile cache is still being written stops the export too.
            _events.Clear();
            // This handler sleeps, cancels and then sleeps longer, so the cancel lands while the
            // tile cache is still being written; "1 of 1 files" shows the single zoom-10 tile had
            // already downloaded.
            TileCacheComplete slowCache = null;
            Run(m =>
            {
                slowCache = () => { Thread.Sleep(300); m.Cancel(); Thread.Sleep(1500); };
                GMaps.Instance.OnTileCacheComplete += slowCache;
                Export(m, 10, false);
            }, "stage FileDownload");
            // GMaps.Instance is shared, so the handler is removed after the run.
            GMaps.Instance.OnTileCacheComplete -= slowCache;
            Assert.StartsWith("stage FileDownload Map download Canceled! Overall progress: 1 of 1 files", _events[_events.Count - 1]);
        }

        [Fact]
        public void ProgressObjectsGivePercentagesAndEstimates()
        {
            // The progress objects are static, so each step depends on the one before; complete
            // gives 100 and start resets to 0.
            FileMonitorProgressObject.TileCacheComplete();
            Assert.Equal(100, FileMonitorProgressObject.PercentProcessed);
            FileMonitorProgressObject.TileCacheStart();
            Assert.Equal(0, FileMonitorProgressObject.PercentProcessed);
            // The first count sets the total, so 50 of 200 tiles remaining gives 150 processed, 75
            // percent.
            FileMonitorProgressObject.SetTilesRemaining(200);
            FileMonitorProgressObject.SetTilesRemaining(50);
            Assert.Equal(75, FileMonitorProgressObject.PercentProcessed);
            // Left complete so other code sees finished state.
            FileMonitorProgressObject.TileCacheComplete();

            DownloadProgressObject.Reset();
            DownloadProgressObject.TotalTiles = 3;
            DownloadProgressObject.StartTimer();
            DownloadProgressObject.AddFileCompleted();
            // One of 3 tiles done gives 33, the fraction rounded down.
            Assert.Equal(33, DownloadProgressObject.OverallProgress);
            Assert.Equal("Less than 1 minute remaining", DownloadProgressObject.EstimatedTimeRemaining());
            // Minutes are shown whole: 30.5 gives "30 minutes" and 90.5 gives 1 hour and 30
            // minutes.
            DownloadProgressObject.EstimatedCompletionTime = TimeSpan.FromMinutes(30.5);
            Assert.Equal("30 minutes remaining", DownloadProgressObject.EstimatedTimeRemaining());
            DownloadProgressObject.EstimatedCompletionTime = TimeSpan.FromMinutes(90.5);
            Assert.Equal("1 hours, 30 minutes remaining", DownloadProgressObject.EstimatedTimeRemaining());
        }

        public void Dispose()
        {
            // The folder belongs to the random collection id set by the constructor.
            if (Directory.Exists(MapSettings.LocalFolder(MapSettings.CollectionId)))
                Directory.Delete(MapSettings.LocalFolder(MapSettings.CollectionId), true);
        }
    }
}
