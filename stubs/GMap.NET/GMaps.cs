// Stand-in for GMap.NET's GMaps: fetches tiles from a provider and stores them through a background
// writer in the tile cache, a SQLite file "TileCache.db3" under CacheLocation with the table
// Tiles (Type, Zoom, X, Y, Tile), raising the three tile-cache events as the writer works.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GMap.NET.MapProviders;
using Mono.Data.Sqlite;

namespace GMap.NET
{
    public class GMaps
    {
        public const string CacheFileName = "TileCache.db3";

        private readonly Queue<object[]> _queue = new Queue<object[]>();
        private bool _writing;

        public static GMaps Instance
        {
            get { return Singleton<GMaps>.Instance; }
        }

        public bool UseMemoryCache { get; set; } = true;
        public bool CacheOnIdleRead { get; set; } = true;
        public bool BoostCacheEngine { get; set; }

        /// <summary>
        /// The folder of the tile cache.
        /// </summary>
        public string CacheLocation { get; set; }

        public event TileCacheStart OnTileCacheStart;
        public event TileCacheProgress OnTileCacheProgress;
        public event TileCacheComplete OnTileCacheComplete;

        /// <summary>
        /// The provider's tile, queued for the tile cache; null with the error in result when the
        /// provider has none.
        /// </summary>
        public PureImage GetImageFrom(GMapProvider provider, GPoint pos, int zoom, out Exception result)
        {
            result = null;
            try
            {
                PureImage image = provider.GetTileImage(pos, zoom);
                lock (_queue)
                {
                    _queue.Enqueue(new object[] { provider.DbId, zoom, pos.X, pos.Y, image.Data });
                    if (!_writing)
                    {
                        _writing = true;
                        if (OnTileCacheStart != null)
                            OnTileCacheStart();
                        new Thread(WriteCache) { IsBackground = true }.Start();
                    }
                }
                return image;
            }
            catch (Exception error)
            {
                result = error;
                return null;
            }
        }

        // Writes the queued tiles until the queue is empty.
        private void WriteCache()
        {
            Directory.CreateDirectory(CacheLocation);
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(CacheLocation, CacheFileName)))
            {
                connection.Open();
                using (SqliteCommand create = new SqliteCommand("CREATE TABLE IF NOT EXISTS Tiles (Type INT, Zoom INT, X INT, Y INT, Tile BLOB, PRIMARY KEY (Type, Zoom, X, Y))", connection))
                    create.ExecuteNonQuery();
                while (true)
                {
                    object[] tile;
                    int left;
                    lock (_queue)
                    {
                        if (_queue.Count == 0)
                        {
                            _writing = false;
                            if (OnTileCacheComplete != null)
                                OnTileCacheComplete();
                            return;
                        }
                        tile = _queue.Dequeue();
                        left = _queue.Count;
                    }

                    using (SqliteCommand insert = new SqliteCommand("INSERT OR REPLACE INTO Tiles VALUES (@Type, @Zoom, @X, @Y, @Tile)", connection))
                    {
                        string[] names = { "@Type", "@Zoom", "@X", "@Y", "@Tile" };
                        for (int i = 0; i < names.Length; i++)
                            insert.Parameters.AddWithValue(names[i], tile[i]);
                        insert.ExecuteNonQuery();
                    }
                    if (OnTileCacheProgress != null)
                        OnTileCacheProgress(left);
                }
            }
        }
    }
}
