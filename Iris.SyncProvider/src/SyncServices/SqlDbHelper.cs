using System.Data;
using System.Linq;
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

        /// <summary>
        /// A command with its parameters given as name, value pairs, so that values never become
        /// part of the SQL text.
        /// </summary>
        public static DbCommand CreateCommand(DbConnection connection, string sql, params object[] namesAndValues)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                DbParameter parameter = command.CreateParameter();
                parameter.ParameterName = (string)namesAndValues[i];
                parameter.Value = namesAndValues[i + 1] ?? System.DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        public static int ExecuteNonQuery(DbConnection connection, string sql, params object[] namesAndValues)
        {
            using (DbCommand command = CreateCommand(connection, sql, namesAndValues))
                return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts the row's values into the table's columns of the same names.
        /// </summary>
        public static void InsertRow(DbConnection connection, string tableName, DataRow row)
        {
            string[] columns = row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            ExecuteNonQuery(connection, string.Format("INSERT INTO {0} ({1}) VALUES (@{2})", tableName, string.Join(", ", columns), string.Join(", @", columns)),
                ParametersOf(row));
        }

        /// <summary>
        /// The row's values as name, value pairs named @column.
        /// </summary>
        public static object[] ParametersOf(DataRow row)
        {
            return row.Table.Columns.Cast<DataColumn>().SelectMany(c => new[] { "@" + c.ColumnName, row[c] }).ToArray();
        }

        public static DataTable ExecuteDataTable(DbConnection connection, string sql, params object[] namesAndValues)
        {
            DataTable table = new DataTable();
            using (DbCommand command = CreateCommand(connection, sql, namesAndValues))
            using (DbDataReader reader = command.ExecuteReader())
                table.Load(reader);
            return table;
        }
    }
}
