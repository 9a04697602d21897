using System;

namespace IrisPda.Data
{
    /// <summary>
    /// One exported map: its zoom range and when its file was made.
    /// </summary>
    public class MapSetting
    {
        public double MinZoom { get; set; }
        public double MaxZoom { get; set; }
        public DateTime FileDate { get; set; }
    }
}
