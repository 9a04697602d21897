using System.Data.Common;
using System.Data.SqlServerCe;
using Mono.Data.Sqlite;

namespace Iris.SyncProvider.SyncServices
{
    /// <summary>
    /// Opens the handheld database whatever its engine, so the sync code works on DbConnection and
    /// DbCommand alone.
    /// </summary>
    public static class SqlDbHelper
    {
        /// <summary>
        /// A new, closed connection to the handheld database file at path.
        /// </summary>
        public static DbConnection CreateDbConnection(DbPlatform platform, string path)
        {
            if (platform == DbPlatform.SqlCe)
                return new SqlCeConnection(string.Format("Data Source={0};Max Database Size=4090", path));
            return new SqliteConnection(string.Format("Data Source={0}", path));
        }

        public static DbCommand CreateCommand(DbConnection connection, string sql)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            return command;
        }

        /// <summary>
        /// Adds a parameter, so that values never become part of the SQL text.
        /// </summary>
        public static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? System.DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
