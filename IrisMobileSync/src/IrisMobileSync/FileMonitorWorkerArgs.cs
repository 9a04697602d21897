/*
 * Processing stage input: provider, inclusive zoom range, cache folder and the downloaded tile
 * total.
 */
using GMap.NET.MapProviders;

namespace IrisMobileSync
{
    internal class FileMonitorWorkerArgs
    {
        public GMapProvider Provider;
        public int MinZoom;
        public int MaxZoom;
        public string CacheLocation;
        public ulong TotalTiles;
    }
}
