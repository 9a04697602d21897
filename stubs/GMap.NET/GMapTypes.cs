// Stand-in for GMap.NET: the tile coordinates, area, image and singleton types that the map export
// uses. See GMaps.cs for the tile cache and BlankMapProvider.cs for the provider.
using System;

namespace GMap.NET
{
    /// <summary>
    /// A tile's position at a zoom level.
    /// </summary>
    public struct GPoint
    {
        public GPoint(long x, long y)
        {
            X = x;
            Y = y;
        }

        public long X;
        public long Y;
    }

    /// <summary>
    /// An area given by its top-left corner and its size in degrees.
    /// </summary>
    public struct RectLatLng
    {
        public RectLatLng(double lat, double lng, double widthLng, double heightLat)
        {
            Lat = lat;
            Lng = lng;
            WidthLng = widthLng;
            HeightLat = heightLat;
        }

        public double Lat;
        public double Lng;
        public double WidthLng;
        public double HeightLat;
    }

    /// <summary>
    /// A tile image as its encoded bytes.
    /// </summary>
    public class PureImage : IDisposable
    {
        public PureImage(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }

        public void Dispose()
        {
            Data = null;
        }
    }

    public class Singleton<T> where T : new()
    {
        public static T Instance { get; } = new T();
    }

    public delegate void TileCacheStart();
    public delegate void TileCacheProgress(int left);
    public delegate void TileCacheComplete();
}
