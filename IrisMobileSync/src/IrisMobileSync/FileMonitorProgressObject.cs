/*
 * Holds cache-writing progress in static fields. GMaps tile cache start, progress and complete
 * events feed these fields, and the workers and progress handlers read them. The first remaining
 * count after a reset becomes the baseline, and PercentProcessed measures later counts against it.
 */
using System;

namespace IrisMobileSync
{
    internal class FileMonitorProgressObject
    {
        public static bool TileCacheIsBusy = false;
        public static int StartTileCount = 0;
        public static int TilesRemaining = 0;
        static DateTime startTime = new DateTime();

        #region Methods
        public static void SetTilesRemaining(int remaining)
        {
            // Only the first report after a reset sets the baseline. For example, a first report
            // of 200 followed by 50 left gives 75%.
            if (StartTileCount == 0)
                StartTileCount = remaining;
            TilesRemaining = remaining;
        }

        public static void TileCacheStart()
        {
            // A repeated start while caching is already busy keeps the current baseline.
            if (!TileCacheIsBusy)
            {
                TileCacheIsBusy = true;
                Reset();
            }
        }

        public static void TileCacheComplete()
        {
            TileCacheIsBusy = false;
        }

        public static int PercentProcessed
        {
            get
            {
                // Reports 100 whenever caching is not in progress, even before any count has
                // arrived.
                if (!TileCacheIsBusy)
                    return 100;
                if (StartTileCount == 0)
                    return 0;
                if (TilesRemaining <= 0)
                    return 100;
                else if (TilesRemaining > StartTileCount)
                    return 0;
                else
                    return 100 - (TilesRemaining * 100 / StartTileCount);
            }
        }


        public static void Reset()
        {
            StartTileCount = 0;
            TilesRemaining = 0;
        }

        public static void StartTimer()
        {
            Reset();
            startTime = System.DateTime.Now;
        }

        public static System.DateTime StartTime
        {
            get { return startTime; }
        }
        #endregion Methods
    }
}
