/*
 * Tracks tile download progress in static fields shared by the download worker and its progress
 * handler. The worker calls Reset, adds up TotalTiles, calls StartTimer, then calls
 * AddFileCompleted once per tile. Once the percent is above zero, each call projects the total run
 * time from the elapsed time, and EstimatedTimeRemaining turns that projection into text.
 */
using System;
using Corema.Common;
using Iris.Synchronizer;
using GMap.NET;
using GMap.NET.MapProviders;

namespace IrisMobileSync
{
    internal class DownloadProgressObject
    {
        #region Public
        public static ulong TotalTiles = 0;
        public static ulong OverallCompleted = 0;
        public static int OverallProgress = 0;
        static DateTime startTime = new DateTime();
        public static TimeSpan EstimatedCompletionTime = new TimeSpan(0);

        public static string EstimatedTimeRemaining()
        {
            // Remaining time is the projected total minus the elapsed time. For example, 2 minutes
            // elapsed at 25% projects 8 minutes in all, which leaves 6.
            TimeSpan dur = EstimatedCompletionTime.Subtract(System.DateTime.Now.Subtract(startTime));
            if (dur.TotalMinutes < 1)
                return string.Format("Less than 1 minute remaining", dur.Seconds);
            else if (dur.TotalHours < 1)
                return string.Format("{1} minutes remaining", Math.Truncate(dur.TotalHours), dur.Minutes);
            else
                return string.Format("{0} hours, {1} minutes remaining", Math.Truncate(dur.TotalHours), dur.Minutes);
        }

        public static void AddFileCompleted()
        {
            OverallCompleted++;
            // This is an integer percent, so TotalTiles must be nonzero here. For example, 7 of 30
            // gives 700/30 = 23.
            OverallProgress = Convert.ToInt32(OverallCompleted * 100 / TotalTiles);
            if (OverallProgress != 0)
                EstimatedCompletionTime = new TimeSpan((System.DateTime.Now - startTime).Ticks * 100 / OverallProgress);
        }

        public static void Reset()
        {
            TotalTiles = 0;
            OverallCompleted = 0;
            OverallProgress = 0;
        }

        public static void StartTimer()
        {
            startTime = System.DateTime.Now;
        }

        public static System.DateTime StartTime
        {
            get { return startTime; }
        }
        #endregion Public
    }
}
