/*
 * Download worker input: provider, area, inclusive zoom range, and the pause after each tile in
 * milliseconds.
 */
using GMap.NET;
using GMap.NET.MapProviders;

namespace IrisMobileSync
{
    internal class DownloadWorkerArgs
    {
        public GMapProvider Provider;
        public int TileSleeper;
        public RectLatLng Area;
        public int MinZoom;
        public int MaxZoom;
    }
}
