/*
 * Reads a collection id and a mode from the command line, then either transfers files already made
 * or downloads a map area over a zoom range into a cache folder, printing each event. Main blocks
 * on a ManualResetEvent that the handlers release on a Completed or Failed stage or a Failed
 * progress report, and returns 0 only when the last completed stage was Completed.
 */
using System;
using System.Globalization;
using System.Threading;
using GMap.NET;
using GMap.NET.MapProviders;
using IrisMobileSync;
using IrisPda.Data;

namespace MapExample
{
    /// <summary>
    /// Exports a map area to the handheld, or transfers the files already made, printing the events:
    ///   MapExample export collection cacheFolder lat lng widthLng heightLat minZoom maxZoom
    ///   MapExample transfer collection
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Parsed before the mode is checked, so both modes need it, and a missing or
            // non-integer value throws before any work starts.
            MapSettings.CollectionId = int.Parse(args[1]);
            ManualResetEvent done = new ManualResetEvent(false);
            ProcessStage last = ProcessStage.Loading;
            using (GMapFileTransferManager manager = new GMapFileTransferManager())
            {
                manager.ProgressChanged += (s, e) =>
                {
                    Console.WriteLine("Progress {0} {1}% {2} {3}", e.Stage, e.ProgressPercentage, e.StatusText, e.EstimatedTimeText);
                    if (e.Stage == ProcessStage.Failed)
                        done.Set();
                };
                manager.StageCompleted += (s, e) =>
                {
                    Console.WriteLine("StageCompleted {0}: {1}", e.Stage, e.StatusText);
                    last = e.Stage;
                    if (e.Stage == ProcessStage.Completed || e.Stage == ProcessStage.Failed)
                        done.Set();
                };

                if (args[0] == "transfer")
                {
                    manager.StartFileTransferAsync(false);
                }
                else
                {
                    GMaps.Instance.CacheLocation = args[2];
                    // Every argument is converted so that indices match args, with words such as
                    // the mode and folder becoming 0. With "export 5 cache 48.2 16.3 0.1 0.05 10
                    // 14", the area's top-left corner is 48.2, 16.3, its width 0.1 and height
                    // 0.05, and the zoom runs from 10 to 14.
                    double[] a = Array.ConvertAll(args, arg => double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0);
                    MapSetting setting = new MapSetting { MinZoom = a[7], MaxZoom = a[8] };
                    manager.StartFullDownloadAsync(new RectLatLng(a[3], a[4], a[5], a[6]), new MapSettings(), setting,
                        BlankMapProvider.Instance, args[2], false);
                }

                done.WaitOne();
                return last == ProcessStage.Completed ? 0 : 1;
            }
        }
    }
}
