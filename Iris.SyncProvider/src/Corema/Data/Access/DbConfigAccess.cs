using System;
using System.Configuration;
using System.Data.Common;
using Aster.Data.Access;
using Iris.SyncProvider.SyncServices;

namespace Corema.Data.Access
{
    /// <summary>
    /// Reads the server's configuration rows (table SysConfig) over one open connection.
    /// </summary>
    public class DbConfigAccess : IDisposable
    {
        private readonly DbConnection _connection;

        public DbConfigAccess(ConnectionStringSettings settings)
        {
            _connection = new DataSetAccess(settings).DbConnection;
            _connection.Open();
        }

        /// <summary>
        /// The sync version the server expects (SYNCVERSION), or null when it has none.
        /// </summary>
        public string SyncVersion
        {
            get
            {
                using (DbCommand cmd = SqlDbHelper.CreateCommand(_connection, "SELECT SysValue FROM SysConfig WHERE SysKey = @SysKey", "@SysKey", "SYNCVERSION"))
                {
                    object value = cmd.ExecuteScalar();
                    return value == null || value == DBNull.Value ? null : value.ToString();
                }
            }
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
