// Stand-in for GMap.NET's map providers and Mercator projection. Tile servers cannot be reached here,
// so the one provider draws every tile as a blank placeholder.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using GMap.NET.Projections;

namespace GMap.NET.MapProviders
{
    public abstract class GMapProvider
    {
        public abstract int DbId { get; }
        public abstract GMapProvider[] Overlays { get; }
        public abstract MercatorProjection Projection { get; }
        public abstract PureImage GetTileImage(GPoint pos, int zoom);
    }

    public class BlankMapProvider : GMapProvider
    {
        public static readonly BlankMapProvider Instance = new BlankMapProvider();

        public override int DbId { get { return 1; } }
        public override GMapProvider[] Overlays { get { return new GMapProvider[] { this }; } }
        public override MercatorProjection Projection { get { return MercatorProjection.Instance; } }

        /// <summary>
        /// A blank 256 x 256 PNG tile.
        /// </summary>
        public override PureImage GetTileImage(GPoint pos, int zoom)
        {
            using (Bitmap tile = new Bitmap(256, 256))
            using (Graphics graphics = Graphics.FromImage(tile))
            using (MemoryStream png = new MemoryStream())
            {
                graphics.Clear(Color.WhiteSmoke);
                tile.Save(png, ImageFormat.Png);
                return new PureImage(png.ToArray());
            }
        }
    }
}

namespace GMap.NET.Projections
{
    /// <summary>
    /// The spherical Mercator projection of 256-pixel tiles.
    /// </summary>
    public class MercatorProjection
    {
        public static readonly MercatorProjection Instance = new MercatorProjection();

        /// <summary>
        /// The tiles that cover the area at the zoom level, widened by padding tiles on each side.
        /// </summary>
        public List<GPoint> GetAreaTileList(RectLatLng rect, int zoom, int padding)
        {
            long max = (1L << zoom) - 1;
            GPoint topLeft = TileAt(rect.Lat, rect.Lng, zoom);
            GPoint bottomRight = TileAt(rect.Lat - rect.HeightLat, rect.Lng + rect.WidthLng, zoom);
            List<GPoint> tiles = new List<GPoint>();
            for (long x = Math.Max(0, topLeft.X - padding); x <= Math.Min(max, bottomRight.X + padding); x++)
                for (long y = Math.Max(0, topLeft.Y - padding); y <= Math.Min(max, bottomRight.Y + padding); y++)
                    tiles.Add(new GPoint(x, y));
            return tiles;
        }

        private static GPoint TileAt(double lat, double lng, int zoom)
        {
            double latitude = Math.Max(-85.05112878, Math.Min(85.05112878, lat)) * Math.PI / 180;
            double size = 1L << zoom;
            long x = (long)Math.Floor((lng + 180) / 360 * size);
            long y = (long)Math.Floor((1 - Math.Log(Math.Tan(latitude) + 1 / Math.Cos(latitude)) / Math.PI) / 2 * size);
            return new GPoint(Math.Min(x, (long)size - 1), Math.Min(y, (long)size - 1));
        }
    }
}
