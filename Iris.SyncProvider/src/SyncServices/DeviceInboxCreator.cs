using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Text;
using Iris.SyncProvider.IrisAPIProvider;
using Mono.Data.Sqlite;

namespace Iris.SyncProvider.SyncServices
{
    /// <summary>
    /// Builds a new handheld database at localPath: the schema from the embedded scripts, then the
    /// collection's plants from the Iris API, then the sync version.
    /// </summary>
    public class DeviceInboxCreator : IDisposable
    {
        private readonly string _localPath;
        private readonly string _userName;
        private readonly int _collectionid;
        private readonly DbPlatform _platform;
        private DbConnection _connection;

        public DeviceInboxCreator(string localPath, string userName, int collectionid, DbPlatform platform)
        {
            _localPath = localPath;
            _userName = userName;
            _collectionid = collectionid;
            _platform = platform;
        }

        /// <summary>
        /// Receives the progress of the data copy, and may cancel it.
        /// </summary>
        public IrisSynchronizer Parent { get; set; }

        /// <summary>
        /// Makes the empty database file, with the sort order lcid for SQL Server Compact, and opens it.
        /// </summary>
        public void CreateDatabase(int lcid)
        {
            if (_platform == DbPlatform.SqlCe)
                new SqlCeEngine(string.Format("Data Source={0};LCID={1}", _localPath, lcid)).CreateDatabase();
            else
                SqliteConnection.CreateFile(_localPath);
            _connection = SqlDbHelper.CreateDbConnection(_platform, _localPath);
            _connection.Open();
        }

        public void CreateTables(DbPlatform platform)
        {
            RunScript("DeviceTables.sql");
        }

        public void CreateCodeTables(DbPlatform platform)
        {
            RunScript("DeviceCodeTables.sql");
        }

        // One statement at a time, as SQL Server Compact runs them.
        private void RunScript(string name)
        {
            using (StreamReader reader = new StreamReader(typeof(DeviceInboxCreator).Assembly.GetManifestResourceStream(name)))
            {
                foreach (string statement in reader.ReadToEnd().Split(';').Where(s => s.Trim().Length > 0))
                    SqlDbHelper.ExecuteNonQuery(_connection, statement);
            }
        }

        /// <summary>
        /// Copies the collection's plants into the inbox table, their photos only with images, and
        /// records the collection (COLLECTIONID).
        /// </summary>
        public void CopyAllDataToInboxTables(ImageSyncMode mode)
        {
            DataTable plants;
            using (IrisAPIConnection api = new IrisAPIConnection(_userName, _collectionid))
            {
                IrisAPICommand cmd = api.CreateCommand();
                cmd.CommandText = "SELECT * FROM Plant_CF WHERE CollectionId = @CollectionId";
                cmd.Parameters.Add(new IrisAPIParameter("@CollectionId", _collectionid));
                plants = cmd.ExecuteDataTable();
            }

            for (int r = 0; r < plants.Rows.Count; r++)
            {
                if (mode != ImageSyncMode.WithImages)
                    plants.Rows[r]["Photo"] = DBNull.Value;
                SqlDbHelper.InsertRow(_connection, "Plant_CF", plants.Rows[r]);
                Parent.OnProgress((r + 1) * 100 / plants.Rows.Count, string.Format("{0} of {1} plants copied", r + 1, plants.Rows.Count));
            }

            SqlSyncHelper.SetSysConfig(_connection, "COLLECTIONID", _collectionid.ToString());
        }

        /// <summary>
        /// Stamps the database with the version later syncs check (PDADBVER).
        /// </summary>
        public void UpdateSyncVersion()
        {
            SqlSyncHelper.SetSysConfig(_connection, "PDADBVER", DatabaseFileManager.CurrentPDADbVersion);
        }

        /// <summary>
        /// Compares the columns of the tables the Iris API publishes with the device schema's,
        /// writing one line per column that only one side has.
        /// </summary>
        /// <returns>The number of differences</returns>
        public int CompareDataColumns(StringBuilder result)
        {
            int differences = 0;
            using (IrisAPIConnection api = new IrisAPIConnection(_userName, _collectionid))
            {
                foreach (string table in OutboxSync.CodeTables.Concat(new[] { "Plant_CF" }))
                {
                    IrisAPICommand cmd = api.CreateCommand();
                    cmd.CommandText = "SELECT * FROM " + table;
                    string[] server = ColumnsOf(cmd.ExecuteDataTable());
                    string[] device = ColumnsOf(SqlDbHelper.ExecuteDataTable(_connection, "SELECT * FROM " + table + " WHERE 1 = 0"));
                    differences += Report(result, table, device.Except(server, StringComparer.OrdinalIgnoreCase), "not in the Iris API");
                    differences += Report(result, table, server.Except(device, StringComparer.OrdinalIgnoreCase), "not in the device database");
                }
            }
            return differences;
        }

        private static int Report(StringBuilder result, string table, IEnumerable<string> columns, string difference)
        {
            int count = 0;
            foreach (string column in columns)
            {
                result.AppendLine(string.Format("{0}.{1}: {2}", table, column, difference));
                count++;
            }
            return count;
        }

        private static string[] ColumnsOf(DataTable table)
        {
            return table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
        }

        public void Dispose()
        {
            if (_connection != null)
                _connection.Dispose();
        }
    }
}
