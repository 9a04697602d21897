using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using GMap.NET;
using Iris.SyncProvider;
using Iris.SyncProvider.SyncServices;
using IrisPda.Data;
using Mono.Data.Sqlite;

namespace Iris.Synchronizer
{
    /// <summary>
    /// Packs tiles of the PC's map cache into the mobile cache file that the handheld reads.
    /// </summary>
    public static class GMapCacheSync
    {
        /// <summary>
        /// The collection's mobile cache file, Data.sdf in its local map folder.
        /// </summary>
        public static string MobileCacheFileName(int collectionId)
        {
            return Path.Combine(MapSettings.LocalFolder(collectionId), "Data.sdf");
        }

        /// <summary>
        /// Makes a new mobile cache file holding the map cache's tiles of the map types dbId and
        /// baseDbId (0 for none) at the zoom levels minZoom to maxZoom.
        /// </summary>
        public static void TransferDataToMobileCache(string cacheLocation, int dbId, int baseDbId, int minZoom, int maxZoom, int collectionId)
        {
            string mobileCache = MobileCacheFileName(collectionId);
            Directory.CreateDirectory(Path.GetDirectoryName(mobileCache));
            File.Delete(mobileCache);
            new SqlCeEngine("Data Source=" + mobileCache).CreateDatabase();

            DataTable tiles;
            using (SqliteConnection cache = new SqliteConnection("Data Source=" + Path.Combine(cacheLocation, GMaps.CacheFileName)))
            {
                cache.Open();
                tiles = SqlDbHelper.ExecuteDataTable(cache, "SELECT Type, Zoom, X, Y, Tile FROM Tiles WHERE Type IN (@DbId, @BaseDbId) AND Zoom BETWEEN @MinZoom AND @MaxZoom",
                    "@DbId", dbId, "@BaseDbId", baseDbId, "@MinZoom", minZoom, "@MaxZoom", maxZoom);
            }

            using (DbConnection mobile = SqlDbHelper.CreateDbConnection(DbPlatform.WinMo, mobileCache))
            {
                mobile.Open();
                SqlDbHelper.ExecuteNonQuery(mobile, "CREATE TABLE Tiles (Type INT, Zoom INT, X INT, Y INT, Tile IMAGE, PRIMARY KEY (Type, Zoom, X, Y))");
                foreach (DataRow tile in tiles.Rows)
                    SqlDbHelper.InsertRow(mobile, "Tiles", tile);
            }
        }
    }
}
