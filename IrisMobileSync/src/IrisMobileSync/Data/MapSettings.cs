using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Iris.SyncProvider;

namespace IrisPda.Data
{
    /// <summary>
    /// The maps exported for a collection, kept as an XML file in the collection's local map folder
    /// and copied beside IrisPda.exe on the handheld.
    /// </summary>
    public class MapSettings
    {
        public static string DefaultFileName = "MapSettings.xml";

        /// <summary>
        /// The collection whose maps are exported; set by the host.
        /// </summary>
        public static int CollectionId { get; set; }

        /// <summary>
        /// A collection's local map folder, beside the PC's text phrases.
        /// </summary>
        public static string LocalFolder(int collectionId)
        {
            return Path.Combine(Path.GetDirectoryName(DatabaseFileManager.TextPhrasesLocalFileName), "Maps", collectionId.ToString());
        }

        public static string FullFileName
        {
            get { return Path.Combine(LocalFolder(CollectionId), DefaultFileName); }
        }

        public List<MapSetting> Items { get; set; } = new List<MapSetting>();

        public void Save()
        {
            Directory.CreateDirectory(LocalFolder(CollectionId));
            using (StreamWriter writer = new StreamWriter(FullFileName))
                new XmlSerializer(typeof(MapSettings)).Serialize(writer, this);
        }
    }
}
