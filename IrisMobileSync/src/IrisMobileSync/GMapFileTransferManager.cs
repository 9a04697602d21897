/*
 * Runs a map sync as a chain of BackgroundWorker stages. It downloads every tile of an area over a
 * zoom range through GMaps, waits for GMaps to finish writing its cache, copies the cached tiles
 * into the mobile cache database and saves the map settings, then copies that database and the
 * settings file to a connected device over RAPI. Each stage's completed handler starts the next
 * stage only on success, so a run must begin through one of the two Start methods. Progress and
 * error text pass between worker threads and handlers through the static DownloadProgressObject,
 * FileMonitorProgressObject and OverallProgressObject. Callers see them through the
 * ProgressChanged and StageCompleted events.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Corema.Common;
using Iris.SyncProvider;
using Iris.SyncProvider.SyncServices;
using Iris.Synchronizer;
using IrisResource = IrisMobileSync.Properties.Resources;
using OpenNETCF.Desktop.Communication;

using GMap.NET;
using GMap.NET.MapProviders;
using IrisPda.Data;

namespace IrisMobileSync
{
    /// <summary>
    /// One instance drives one chain at a time. IsBusy covers all three workers, and Dispose
    /// releases them and restores the shared GMaps settings.
    /// </summary>
    public class GMapFileTransferManager : IDisposable
    {
        #region Events
        /// <summary>
        /// Raised on each progress report. EstimatedTimeText holds the elapsed time during the
        /// download stage and is empty in every other stage.
        /// </summary>
        public event FileProgressChangedEventHandler ProgressChanged;
        /// <summary>
        /// Raised once per stage outcome, including Failed, and raised with Completed after a
        /// successful device copy.
        /// </summary>
        public event StageCompletedEventHandler StageCompleted;
        #endregion Events

        #region Public
        /// <summary>
        /// A call made while busy is ignored, so the running chain keeps the setting, provider and
        /// flag that it was started with.
        /// </summary>
        public void StartFullDownloadAsync(RectLatLng area, MapSettings settings, MapSetting setting,
            GMapProvider provider, string cacheLocation, bool doNotTransferToDevice)
        {
            if (IsBusy)
                return;
            m_mapSetting = setting;
            m_mapSettings = settings;
            m_MapProvider = provider;
            m_DoNotTransferToDevice = doNotTransferToDevice;

            OnProgressChanged(ProcessStage.Loading, IrisResource.WaitMessage, "Calculating Remaining Time");
            // m_StartTime anchors the total duration that AllStagesCompleted reports.
            m_StartTime = System.DateTime.Now;
            m_CacheLocation = cacheLocation;
            StartFileDownload(area);
        }

        /// <summary>
        /// Skips the download and processing stages and copies the existing local cache and
        /// settings files straight to the device.
        /// </summary>
        public void StartFileTransferAsync(bool _doNotTransferToDevice)
        {
            if (IsBusy)
                return;
            // When this is true, StartFileTransfer returns without copying, so nothing further is
            // raised.
            m_DoNotTransferToDevice = _doNotTransferToDevice;

            OnProgressChanged(ProcessStage.Loading, IrisResource.WaitMessage, string.Empty);
            m_StartTime = System.DateTime.Now;
            StartFileTransfer();
        }

        public ProcessStage Stage
        {
            // The last stage passed to OnProgressChanged or OnStageCompleted. It is set even when
            // no handler is attached.
            get { return m_processStage; }
        }

        #endregion Public

        #region GMap Instance settings
        /// <summary>
        /// Changes three settings on the process-wide GMaps singleton for the download. They stay
        /// changed until RestoreGMapInstanceSetting runs, after the processing stage or in Dispose,
        /// so a download that ends cancelled or failed leaves them set.
        /// </summary>
        internal static void InitGMapInstance()
        {
            GMap.NET.Singleton<GMaps>.Instance.UseMemoryCache = false;
            GMap.NET.Singleton<GMaps>.Instance.CacheOnIdleRead = false;
            GMap.NET.Singleton<GMaps>.Instance.BoostCacheEngine = true;
        }

        /// <summary>
        /// Puts back the opposite values for the same three settings.
        /// </summary>
        internal static void RestoreGMapInstanceSetting()
        {
            GMap.NET.Singleton<GMaps>.Instance.UseMemoryCache = true;
            GMap.NET.Singleton<GMaps>.Instance.CacheOnIdleRead = true;
            GMap.NET.Singleton<GMaps>.Instance.BoostCacheEngine = false;
        }
        #endregion GMap Instance settings

        #region File Download
        private void StartFileDownload(RectLatLng area)
        {
            // The worker is created once and then reused, so its handlers are attached only once.
            InitDownloadWorker();
            DownloadWorkerArgs args = new DownloadWorkerArgs();
            args.MinZoom = (int)m_mapSetting.MinZoom;
            args.MaxZoom = (int)m_mapSetting.MaxZoom;
            args.Area = area;
            args.Provider = m_MapProvider;
            // Milliseconds to sleep after each tile.
            args.TileSleeper = 5;
            InitGMapInstance();
            // Cleared before the cache events are hooked, so progress from an earlier run does not
            // carry into this one.
            FileMonitorProgressObject.Reset();
            // These subscriptions are added on every run and removed in
            // downloadworker_RunWorkerCompleted, whatever the outcome. Removing them there keeps
            // repeated runs from stacking handlers.
            GMaps.Instance.OnTileCacheComplete += new TileCacheComplete(OnTileCacheComplete);
            GMaps.Instance.OnTileCacheProgress += new TileCacheProgress(OnTileCacheProgress);
            GMaps.Instance.OnTileCacheStart += new TileCacheStart(OnTileCacheStart);
            // The worker runs on a pool thread. ProgressChanged and RunWorkerCompleted come back
            // through the SynchronizationContext of the thread that calls RunWorkerAsync.
            m_FileDownloadworker.RunWorkerAsync(args);
            this.OnProgressChanged(ProcessStage.FileDownload, IrisResource.WaitMessage, "Calculating Remaining Time");
        }

        ///<summary>
        /// Initializes the Download BackgroundWorker object
        ///</summary>
        private void InitDownloadWorker()
        {
            if (m_FileDownloadworker == null)
            {
                m_FileDownloadworker = new BackgroundWorker();
                m_FileDownloadworker.WorkerReportsProgress = true;
                m_FileDownloadworker.WorkerSupportsCancellation = true;
                m_FileDownloadworker.ProgressChanged += new ProgressChangedEventHandler(downloadworker_ProgressChanged);
                m_FileDownloadworker.DoWork += new DoWorkEventHandler(downloadworker_DoWork);
                m_FileDownloadworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(downloadworker_RunWorkerCompleted);
            }
        }

        /// <summary>
        /// Ignores the reported value and reads the static progress objects instead. Below 100% it
        /// shows the tile count. At 100% all tiles have been fetched, so it shows how far GMaps has
        /// got with writing its cache.
        /// </summary>
        void downloadworker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string status;

            if (DownloadProgressObject.OverallProgress < 100)
            {
                //File downlod is still running
                string estimateText;
                // The "0'%)'" format quotes "%)" as literal text, so 42 prints as "42%)" and is
                // not scaled as a percent.
                status = string.Concat(new string[]{
                    "Downloading map files: ",
                    DownloadProgressObject.OverallCompleted.ToString(),
                    " of ",
                    DownloadProgressObject.TotalTiles.ToString(),
                    " files (",
                    DownloadProgressObject.OverallProgress.ToString("0'%)'")});
                if (DownloadProgressObject.OverallProgress == 0)
                    estimateText = "Calculating Remaining Time";
                else
                    estimateText = DownloadProgressObject.EstimatedTimeRemaining();

                // OnProgressChanged drops estimateText. For FileDownload it sends the elapsed time
                // since m_StartTime in its place.
                OnProgressChanged(DownloadProgressObject.OverallProgress, ProcessStage.FileDownload, status, estimateText);
            }
            else
            {
                //File downlod is completed, file monitor is working
                if (FileMonitorProgressObject.PercentProcessed == 0)
                    status = string.Format("Processing map files, please wait....", FileMonitorProgressObject.PercentProcessed);
                else
                    status = string.Format("Processing map files ({0}% completed)", FileMonitorProgressObject.PercentProcessed);
                OnProgressChanged(DownloadProgressObject.OverallProgress, ProcessStage.FileDownload, status, IrisResource.WaitMessage);
            }
        }

        /// <summary>
        /// Runs on the worker thread. It counts all tiles first so AddFileCompleted has a nonzero
        /// total. It then fetches each zoom level's tiles in shuffled order, and finally waits
        /// until GMaps reports that its cache writing is done.
        /// </summary>
        void downloadworker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            DownloadWorkerArgs mainArgs = (DownloadWorkerArgs)e.Argument;
            List<GPoint> _allTilesList = new List<GPoint>();
            DownloadProgressObject.Reset();
            for (int i = mainArgs.MinZoom; i <= mainArgs.MaxZoom; i++)
            {
                // The sum over MinZoom to MaxZoom inclusive is the denominator for every percent
                // computed later.
                DownloadProgressObject.TotalTiles += (ulong)mainArgs.Provider.Projection.GetAreaTileList(mainArgs.Area, i, 0).Count;
            }
            // The timer starts after counting, so the time estimate covers fetching only.
            DownloadProgressObject.StartTimer();
            try
            {
                for (int i = mainArgs.MinZoom; i <= mainArgs.MaxZoom; i++)
                {
                    // Cancellation is checked before each zoom level and before each tile.
                    if (worker.CancellationPending)
                        break;

                    if (_allTilesList != null)
                    {
                        _allTilesList.Clear();
                        _allTilesList = null;
                    }
                    _allTilesList = mainArgs.Provider.Projection.GetAreaTileList(mainArgs.Area, i, 0);

                    // The seed is fixed, so a given tile list is always visited in the same order.
                    Shuffle<GPoint>(_allTilesList);

                    int all = _allTilesList.Count;
                    int fail = 0;
                    for (int j = 0; j < all; j++)
                    {
                        if (worker.CancellationPending)
                        {
                            break;
                        }
                        if (CacheTiles(i, _allTilesList[j], mainArgs.Provider))
                        {
                            // A success clears the counter, so the next tile gets its own retry.
                            fail = 0;
                        }
                        else
                        {
                            // Each tile gets at most two tries. A first failure sets fail to 1,
                            // steps j back and sleeps 260 ms, so the loop's j++ retries the same
                            // tile. A second failure resets fail and counts the tile as done
                            // anyway. For example, tile 5 fails, j goes to 4 and back to 5, tile 5
                            // fails again, and tile 6 is next.
                            if (++fail <= 1)
                            {
                                j--;
                                Thread.Sleep(260);
                                continue;
                            }
                            else
                            {
                                fail = 0;
                            }
                        }
                        // Reached once per tile, whether it succeeded or was given up, so
                        // OverallCompleted ends equal to the number of tiles visited.
                        DownloadProgressObject.AddFileCompleted();
                        // The percent value is unused because the handler reads
                        // DownloadProgressObject directly.
                        worker.ReportProgress(0, null);
                        Thread.Sleep(mainArgs.TileSleeper);
                    }
                }
                // Cancellation is recorded before the cache wait. The wait loop below also stops
                // on a cancel request and records it.
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                }
                // OnTileCacheStart sets TileCacheIsBusy and OnTileCacheComplete clears it. If
                // GMaps never raised a start, this wait is skipped.
                while (FileMonitorProgressObject.TileCacheIsBusy)
                {
                    // Polls about every two seconds, with a cancel check between the two sleeps.
                    Thread.Sleep(1000);
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }

                    Thread.Sleep(1000);

                    // Forwards the count only after GMaps has reported one. The handler shows
                    // FileMonitorProgressObject.PercentProcessed.
                    if (FileMonitorProgressObject.TilesRemaining != 0)
                        worker.ReportProgress(FileMonitorProgressObject.TilesRemaining, null);
                }
            }
            catch (Exception error)
            {
                // Any exception ends the stage as cancelled. The stored message is what makes the
                // completed handler report Failed instead of a user cancel.
                e.Cancel = true;
                Logger.LogError(error);
                OverallProgressObject.ExceptionMessage = error.GetType().Name + ":" + error.Message;
            }
        }

        /// <summary>
        /// Runs after DoWork returns. It unhooks the cache events in every case, then takes one of
        /// three outcomes. Success reports the download time and starts the processing stage. A
        /// cancel with a stored exception message reports Failed. A plain cancel reports the counts
        /// reached.
        /// </summary>
        void downloadworker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            GMap.NET.Singleton<GMaps>.Instance.OnTileCacheComplete -= OnTileCacheComplete;
            GMap.NET.Singleton<GMaps>.Instance.OnTileCacheStart -= OnTileCacheStart;
            GMap.NET.Singleton<GMaps>.Instance.OnTileCacheProgress -= OnTileCacheProgress;

            string statusText;
            if (!e.Cancelled)
            {
                // The duration is measured from DownloadProgressObject.StartTime, which is set
                // after tile counting.
                TimeSpan duration = System.DateTime.Now.Subtract(DownloadProgressObject.StartTime);
                statusText = "Map download Completed! " + DurationAsText(duration);
                OnStageCompleted(e, ProcessStage.FileDownload, statusText);
                StartFileProcessingMonitor();
            }
            else if (!string.IsNullOrEmpty(OverallProgressObject.ExceptionMessage))
            {
                statusText = "An error occurred during processing.\n" +
                             "Please contact your system administrator if this if this problem persists\n" +
                             OverallProgressObject.ExceptionMessage;
                OnStageCompleted(e, ProcessStage.Failed, statusText);
            }
            else
            {
                statusText = "Map download Canceled! Overall progress: " +
                    DownloadProgressObject.OverallCompleted.ToString() + " of " +
                    DownloadProgressObject.TotalTiles.ToString() + " files (" +
                    DownloadProgressObject.OverallProgress.ToString("0'%)'");
                OnStageCompleted(e, ProcessStage.FileDownload, statusText);
            }
        }

        /// <summary>
        /// Asks GMaps for the tile from every overlay of the provider and disposes each image at
        /// once, so only the fetch itself matters. Returns false at the first overlay that yields
        /// no image, and later overlays are not fetched. A provider with no overlays counts as
        /// success.
        /// </summary>
        private bool CacheTiles(int zoom, GPoint p, GMapProvider provider)
        {
            Exception ex;
            PureImage image;
            foreach (GMapProvider mapProvider in provider.Overlays)
            {
                image = GMaps.Instance.GetImageFrom(mapProvider, p, zoom, out ex);
                if (image != null)
                {
                    image.Dispose();
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fisher-Yates shuffle in place: position i swaps with a random index from i to n-1. With
        /// seed 0 the sequence is repeatable. For n = 3, i = 0 picks from 0..2, i = 1 picks from
        /// 1..2, and i = 2 picks only itself.
        /// </summary>
        private void Shuffle<T>(List<T> deck)
        {
            int n = deck.Count;
            Random rand = new Random(0);
            for (int i = 0; i < n; i++)
            {
                // use Next on random instance with an argument.
                // ... The argument is an exclusive bound.
                //     So we will not go past the end of the array.
                int r = i + rand.Next(n - i);
                T t = deck[r];
                deck[r] = deck[i];
                deck[i] = t;
            }
        }
        #endregion File Download

        #region FileProcessingMonitor
        /// <summary>
        /// Called only from the download completed handler on success. It passes the same zoom
        /// range and provider that the download used.
        /// </summary>
        private void StartFileProcessingMonitor()
        {
            InitCacheMonitorWorker();
            FileMonitorWorkerArgs myArgs = new FileMonitorWorkerArgs();
            myArgs.TotalTiles = DownloadProgressObject.TotalTiles;
            myArgs.Provider = m_MapProvider;
            myArgs.MinZoom = (int)m_mapSetting.MinZoom;
            myArgs.MaxZoom = (int)m_mapSetting.MaxZoom;
            // The worker reads the static m_CacheLocation field, not this value.
            myArgs.CacheLocation = m_CacheLocation;
            m_FileProcessingMonitorworker.RunWorkerAsync(myArgs);
            OnProgressChanged(ProcessStage.FileProcessingMonitor, IrisResource.WaitMessage, "Calculating Remaining Time");
        }

        private void InitCacheMonitorWorker()
        {
            if (m_FileProcessingMonitorworker == null)
            {
                m_FileProcessingMonitorworker = new BackgroundWorker();
                m_FileProcessingMonitorworker.WorkerReportsProgress = true;
                m_FileProcessingMonitorworker.WorkerSupportsCancellation = true;
                m_FileProcessingMonitorworker.ProgressChanged += new ProgressChangedEventHandler(filemonitorworker_ProgressChanged);
                m_FileProcessingMonitorworker.DoWork += new DoWorkEventHandler(filemonitorworker_DoWork);
                m_FileProcessingMonitorworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(filemonitorworker_RunWorkerCompleted);
            }
        }

        /// <summary>
        /// Shows the cache-writing percent from FileMonitorProgressObject. The reported value is
        /// ignored, and the progress sent on is always 0.
        /// </summary>
        void filemonitorworker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string status;
            if (FileMonitorProgressObject.PercentProcessed == 0)
                status = string.Format("Processing map files, please wait....", FileMonitorProgressObject.PercentProcessed);
            else
                status = string.Format("Processing map files ({0}% completed)", FileMonitorProgressObject.PercentProcessed);
            OnProgressChanged(0, ProcessStage.FileProcessingMonitor, status, IrisResource.WaitMessage);
        }

        /// <summary>
        /// These three handlers copy GMaps tile cache events into FileMonitorProgressObject, which
        /// the download worker's wait loop polls.
        /// </summary>
        private void OnTileCacheComplete()
        {
            FileMonitorProgressObject.TileCacheComplete();
        }

        private void OnTileCacheProgress(int left)
        {
            FileMonitorProgressObject.SetTilesRemaining(left);
        }

        private void OnTileCacheStart()
        {
            FileMonitorProgressObject.TileCacheStart();
        }

        /// <summary>
        /// Copies the cached tiles for the zoom range into the mobile cache database for the map
        /// collection and shrinks that file. It then stamps the setting's FileDate, adds the
        /// setting to the front of the list if it is absent, and saves the list. Cancellation is
        /// checked only before and after this work, so a cancel during the copy still lets it
        /// finish and save, and the run is then reported as cancelled.
        /// </summary>
        void filemonitorworker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            FileMonitorWorkerArgs mainArgs = (FileMonitorWorkerArgs)e.Argument;
            // Resets the tile counts and restarts the timer used for the stage duration.
            FileMonitorProgressObject.StartTimer();
            try
            {
                if (!worker.CancellationPending)
                {
                    GMapCacheSync.TransferDataToMobileCache(m_CacheLocation, mainArgs.Provider.DbId, mainArgs.Provider.BaseProviderDbId(), mainArgs.MinZoom, mainArgs.MaxZoom,
                        MapSettings.CollectionId);
                    // shrink the file
                    DatabaseFileManager.Shrink(DbPlatform.WinMo, GMapCacheSync.MobileCacheFileName(MapSettings.CollectionId));
                    m_mapSetting.FileDate = DateTime.Now;
                    // Contains keeps a setting that is already listed from being added twice.
                    if (!m_mapSettings.Items.Contains(m_mapSetting))
                        m_mapSettings.Items.Insert(0, m_mapSetting);
                    m_mapSettings.Save();
                }
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception error)
            {
                e.Cancel = true;
                Logger.LogError(error);
                OverallProgressObject.ExceptionMessage = error.GetType().Name + ":" + error.Message;
            }
        }

        /// <summary>
        /// Restores the GMaps settings in every outcome. On success it reports the result and
        /// starts the device copy. When an exception message is stored it reports Failed; otherwise
        /// it reports a plain cancel.
        /// </summary>
        void filemonitorworker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RestoreGMapInstanceSetting();

            string statusText;
            if (!e.Cancelled)
            {
                TimeSpan duration = System.DateTime.Now.Subtract(FileMonitorProgressObject.StartTime);
                statusText = "Processing map files completed! " + DurationAsText(duration);
                OnStageCompleted(e, ProcessStage.FileProcessingMonitor, statusText);
                StartFileTransfer();
            }
            else if (!string.IsNullOrEmpty(OverallProgressObject.ExceptionMessage))
            {
                statusText = "An error occurred during processing.\n" +
                             "Please contact your system administrator if this if this problem persists\n" +
                             OverallProgressObject.ExceptionMessage;
                OnStageCompleted(e, ProcessStage.Failed, statusText);
            }
            else
            {
                statusText = "Processing map files canceled!";
                OnStageCompleted(e, ProcessStage.FileProcessingMonitor, statusText);
            }
        }

        #endregion FileProcessingMonitor

        #region File Copy
        /// <summary>
        /// Starts the file transfer.
        /// </summary>
        private void StartFileTransfer()
        {
            // The worker is created before the m_DoNotTransferToDevice check, so it exists even
            // when the copy is skipped.
            InitFileTransferWorker();
            FileCopyArgs myArgs = new FileCopyArgs();
            string resultMessage = string.Empty;
            string deviceMapDbFilename = string.Empty;
            string deviceMapConfigFilename = string.Empty;
            // Skipping ends the chain here with no StageCompleted event, so ProcessStage.Completed
            // is not raised.
            if (m_DoNotTransferToDevice)
            {
                return;
            }
            // The device paths and the message come back through the ref and out parameters.
            if (CanCopyMapfilesToDevice(ref deviceMapDbFilename, ref deviceMapConfigFilename, out resultMessage))
            {
                myArgs.DeviceFileCopyName = deviceMapDbFilename;
                myArgs.LocalFileCopyName = GMapCacheSync.MobileCacheFileName(MapSettings.CollectionId);
                myArgs.LocalMapSettingsFilename = MapSettings.FullFileName;
                myArgs.DeviceMapSettingsFilename = deviceMapConfigFilename;
                m_filetransferworker.RunWorkerAsync(myArgs);
                OnProgressChanged(ProcessStage.FileTransfer, "Transfer map files to device..", IrisResource.WaitMessage);
            }
            else
            {
                // A failed precondition is reported through ProgressChanged with stage Failed, not
                // through StageCompleted, and the worker is not started.
                OnProgressChanged(ProcessStage.Failed, resultMessage, "File transfer stopped");
            }
        }

        /// <summary>
        /// Determines whether this instance [can copy mapfiles to device].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if this instance [can copy mapfiles to device]; otherwise, <c>false</c>.
        /// </returns>
        private bool CanCopyMapfilesToDevice(ref string deviceMapDbFilename, ref string deviceMapConfigFilename, out string resultMessage)
        {
            // Makes three checks in order, and each one that fails returns false with its resource
            // message. A device must be connected, IrisPda.exe must be found on it, and a map
            // cache file must be found in that program's folder.
            RAPI rapi = new RAPI();
            if (!rapi.DevicePresent)
            {
                resultMessage = IrisResource.DeviceNotConnected;
                return false;
            }

            string programDirectory = string.Empty;
            if (CeFileManager.FindFileInMobile("IrisPda.exe", ref programDirectory))
            {
                // programDirectory holds the exe's full path, so GetDirectoryName yields its
                // folder. The settings file goes beside the exe under MapSettings.DefaultFileName.
                deviceMapConfigFilename = Path.GetDirectoryName(programDirectory) + @"\" + MapSettings.DefaultFileName;
            }
            else
            {
                resultMessage = IrisResource.CannotFindProgramFolderOnDevice;
                return false;
            }

            using (DatabaseFileManager fm = new DatabaseFileManager())
            {
                // Searches the program folder on the device. On success, deviceMapDbFilename holds
                // the destination path for the cache copy.
                if (!DatabaseFileManager.FindMapCacheInMobile(Path.GetDirectoryName(programDirectory), ref deviceMapDbFilename, true))
                {
                    resultMessage = IrisResource.CannotFindMapCacheFile;
                    return false;
                }
            }
            resultMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Created once. The worker reports no progress and cannot be cancelled, so Cancel leaves a
        /// running copy alone.
        /// </summary>
        public void InitFileTransferWorker()
        {
            if (m_filetransferworker == null)
            {
                m_filetransferworker = new BackgroundWorker();
                m_filetransferworker.WorkerReportsProgress = false;
                m_filetransferworker.WorkerSupportsCancellation = false;
                m_filetransferworker.DoWork += new DoWorkEventHandler(filetransferworker_DoWork);
                m_filetransferworker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(filetransferworker_RunWorkerCompleted);
            }
        }

        /// <summary>
        /// Copies the local cache database first, then the settings file, reusing one manager by
        /// switching LocalFilePath. If the first copy throws, the second is not attempted. The
        /// exception is logged and stored, and the stage ends as cancelled.
        /// </summary>
        public void filetransferworker_DoWork(object sender, DoWorkEventArgs e)
        {
            FileCopyArgs myargs = (FileCopyArgs)e.Argument;
            try
            {
                using (DatabaseFileManager fm = new DatabaseFileManager())
                {
                    fm.LocalFilePath = myargs.LocalFileCopyName;
                    fm.CopyFromWin32ToPda(myargs.DeviceFileCopyName);
                    fm.LocalFilePath = myargs.LocalMapSettingsFilename;
                    fm.CopyFromWin32ToPda(myargs.DeviceMapSettingsFilename);
                }
            }
            catch (Exception error)
            {
                Logger.LogError(error);
                OverallProgressObject.ExceptionMessage = error.GetType().Name + ":" + error.Message;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// On success it reports the copy and then the overall Completed stage. Otherwise it
        /// reports Failed when an exception message is stored, or a cancel.
        /// </summary>
        private void filetransferworker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                OnStageCompleted(e, ProcessStage.FileTransfer, "File transfer is completed!");
                AllStagesCompleted();
            }
            else if (!string.IsNullOrEmpty(OverallProgressObject.ExceptionMessage))
            {
                string statusText = "An error occurred during processing.\n" +
                             "Please contact your system administrator if this if this problem persists\n" +
                             OverallProgressObject.ExceptionMessage;
                OnStageCompleted(e, ProcessStage.Failed, statusText);
            }
            else
            {
                OnStageCompleted(e, ProcessStage.FileTransfer, "File transfer was cancelled!");
            }
        }
        #endregion File Copy

        #region Stage Completed handling
        /// <summary>
        /// Sends a synthetic completed event with no result, no error and not cancelled. Its text
        /// is the time since m_StartTime, which covers every stage that ran.
        /// </summary>
        private void AllStagesCompleted()
        {
            RunWorkerCompletedEventArgs e = new RunWorkerCompletedEventArgs(null, null, false);
            OnStageCompleted(e, ProcessStage.Completed, DurationAsText());
        }
        #endregion Stage Completed handling

        #region Utility functions
        /// <summary>
        /// Picks the text by size: 45 s gives "Duration: 45 seconds.", 75 s gives "1 minutes, 15
        /// seconds.", and 3725 s gives "1 hours, 2 minutes, 5 seconds.". Hours come from
        /// TotalHours, so a run longer than a day still counts all its hours.
        /// </summary>
        private string DurationAsText(TimeSpan duration)
        {
            if (duration.TotalMinutes < 1)
                return string.Format("Duration: {0} seconds.", duration.Seconds);
            else if (duration.TotalMinutes < 60)
                return string.Format("Duration: {0} minutes, {1} seconds.", duration.Minutes, duration.Seconds);
            else
                return string.Format("Duration: {0} hours, {1} minutes, {2} seconds.", Math.Truncate(duration.TotalHours), duration.Minutes, duration.Seconds);
        }

        /// <summary>
        /// Measures from m_StartTime, which either Start method sets.
        /// </summary>
        private string DurationAsText()
        {
            TimeSpan duration = System.DateTime.Now.Subtract(this.m_StartTime);
            return DurationAsText(duration);
        }

        #endregion Utility functions

        #region Events operations

        /// <summary>
        /// Records the stage first, so Stage stays current even without subscribers.
        /// estimatedTimeText is not passed on: FileDownload events carry the elapsed time since
        /// m_StartTime, and other stages carry an empty string.
        /// </summary>
        private void OnProgressChanged(int OverallProgress, ProcessStage stage, string statusText, string estimatedTimeText)
        {
            m_processStage = stage;
            if (ProgressChanged != null)
            {
                FileProgressChangedEventArgs e;
                if (stage == ProcessStage.FileDownload)
                    e = new FileProgressChangedEventArgs(OverallProgress, stage, statusText, DurationAsText());
                else
                    e = new FileProgressChangedEventArgs(
                        OverallProgress,
                        stage,
                        statusText, string.Empty);
                ProgressChanged(this, e);
            }
        }

        private void OnProgressChanged(ProcessStage stage, string statusText, string estimatedTimeText)
        {
            // The progress percent is always 0 through this overload.
            OnProgressChanged(0, stage, statusText, estimatedTimeText);
        }

        /// <summary>
        /// Records the stage, then passes the worker's completed args through so subscribers can
        /// read Cancelled or Error.
        /// </summary>
        private void OnStageCompleted(RunWorkerCompletedEventArgs sourceEvent, ProcessStage stage, string statusText)
        {
            m_processStage = stage;
            if (StageCompleted != null)
            {
                StageCompletedEventArgs e = new StageCompletedEventArgs(sourceEvent, stage, statusText);
                StageCompleted(this, e);
            }
        }
        #endregion Events operations

        #region Cancel
        /// <summary>
        /// Requests cancellation of the download worker if it is running, otherwise of the
        /// processing worker. The transfer worker cannot be cancelled. The request only sets
        /// CancellationPending, which DoWork polls.
        /// </summary>
        public void Cancel()
        {
            if (m_FileDownloadworker != null && m_FileDownloadworker.IsBusy)
                m_FileDownloadworker.CancelAsync();
            else
            {
                if (m_FileProcessingMonitorworker != null && m_FileProcessingMonitorworker.IsBusy)
                    m_FileProcessingMonitorworker.CancelAsync();
            }
        }
        #endregion Cancel

        #region Status queries
        /// <summary>
        /// True while any of the three workers is running. Both Start methods return early when it
        /// is true.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return (m_FileDownloadworker != null && m_FileDownloadworker.IsBusy)
                    || (m_FileProcessingMonitorworker != null && m_FileProcessingMonitorworker.IsBusy)
                    || (m_filetransferworker != null && m_filetransferworker.IsBusy);
            }
        }
        #endregion Status queries

        #region Cleanup
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes and clears each worker, so the next Start creates new ones, and restores the
        /// GMaps settings.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_FileDownloadworker != null)
                {
                    m_FileDownloadworker.Dispose();
                    m_FileDownloadworker = null;
                }

                if (m_FileProcessingMonitorworker != null)
                {
                    m_FileProcessingMonitorworker.Dispose();
                    m_FileProcessingMonitorworker = null;
                }

                if (m_filetransferworker != null)
                {
                    m_filetransferworker.Dispose();
                    m_filetransferworker = null;
                }
                RestoreGMapInstanceSetting();
            }
        }
        #endregion Cleanup

        #region Private Data
        /// <summary>
        /// One worker per stage, each created lazily by its Init method.
        /// </summary>
        BackgroundWorker m_FileDownloadworker;
        BackgroundWorker m_FileProcessingMonitorworker;
        BackgroundWorker m_filetransferworker;
        ProcessStage m_processStage;
        MapSetting m_mapSetting;
        MapSettings m_mapSettings;
        GMapProvider m_MapProvider;
        bool m_DoNotTransferToDevice;
        DateTime m_StartTime;
        /// <summary>
        /// Static, so it is shared by all instances. StartFullDownloadAsync sets it and the
        /// processing worker reads it.
        /// </summary>
        static string m_CacheLocation = string.Empty;
        #endregion Private Data
    
        #region Data type definitions

        /// <summary>
        /// Event data for ProgressChanged: percent, stage, status text and the time text that
        /// OnProgressChanged chose.
        /// </summary>
        public class FileProgressChangedEventArgs : EventArgs
        {
            private ProcessStage m_Stage;
            private string m_StatusText;
            private string m_EstimatedTimeText;
            private int m_ProgressPercentage;

            public FileProgressChangedEventArgs(int progressPercentage, ProcessStage stage, string statusText, string estimatedTimeText)
            {
                m_Stage = stage;
                m_StatusText = statusText;
                m_EstimatedTimeText = estimatedTimeText;
                m_ProgressPercentage = progressPercentage;
            }
            public int ProgressPercentage
            {
                get { return m_ProgressPercentage; }
            }
            
            public ProcessStage Stage
            {
                get { return m_Stage; }
            }

            public string StatusText
            {
                get { return m_StatusText; }
            }

            public string EstimatedTimeText
            {
                get { return m_EstimatedTimeText; }
            }
        }

        public delegate void FileProgressChangedEventHandler(object sender, FileProgressChangedEventArgs e);

        /// <summary>
        /// Event data for StageCompleted. SourceEvent is the worker's completed args, or a
        /// synthetic uncancelled one for the Completed stage.
        /// </summary>
        public class StageCompletedEventArgs : EventArgs
        {
            private RunWorkerCompletedEventArgs m_SourceEvent;
            private ProcessStage m_Stage;
            private string m_StatusText;

            public StageCompletedEventArgs(RunWorkerCompletedEventArgs e, ProcessStage stage, string statusText)
            {
                m_SourceEvent = e;
                m_Stage = stage;
                m_StatusText = statusText;
            }

            public RunWorkerCompletedEventArgs SourceEvent
            {
                get { return m_SourceEvent; }
            }
            public ProcessStage Stage
            {
                get { return m_Stage; }
            }
            public string StatusText
            {
                get { return m_StatusText; }
            }
        }

        public delegate void StageCompletedEventHandler(object sender, StageCompletedEventArgs e);

        #endregion Data type definitions
    }
}
