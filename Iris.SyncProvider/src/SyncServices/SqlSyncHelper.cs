using System;
using System.Data.Common;

namespace Iris.SyncProvider.SyncServices
{
    /// <summary>
    /// Reads and corrects the handheld database around a sync.
    /// </summary>
    public static class SqlSyncHelper
    {
        /// <summary>
        /// The collection the handheld database was installed for (COLLECTIONID), 0 when none.
        /// </summary>
        public static int GetCurrentCollectionId(DbConnection conn)
        {
            return Convert.ToInt32(GetSysConfig(conn, "COLLECTIONID"));
        }

        public static object GetSysConfig(DbConnection conn, string key)
        {
            using (DbCommand cmd = SqlDbHelper.CreateCommand(conn, "SELECT SysValue FROM SysConfig_CF WHERE SysKey = @SysKey", "@SysKey", key))
            {
                object value = cmd.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        /// <summary>
        /// Writes a SysConfig_CF row, adding it when it is missing.
        /// </summary>
        public static void SetSysConfig(DbConnection conn, string key, string value)
        {
            string sql = GetSysConfig(conn, key) == null
                ? "INSERT INTO SysConfig_CF (SysValue, SysKey) VALUES (@SysValue, @SysKey)"
                : "UPDATE SysConfig_CF SET SysValue = @SysValue WHERE SysKey = @SysKey";
            SqlDbHelper.ExecuteNonQuery(conn, sql, "@SysValue", value, "@SysKey", key);
        }

        /// <summary>
        /// Run at the end of every sync and install: removes the plants of other collections, which
        /// the handheld must not hold.
        /// </summary>
        public static void DatabasePostProcessing(DbConnection conn)
        {
            SqlDbHelper.ExecuteNonQuery(conn, "DELETE FROM Plant_CF WHERE CollectionId <> @CollectionId", "@CollectionId", GetCurrentCollectionId(conn));
        }
    }
}
