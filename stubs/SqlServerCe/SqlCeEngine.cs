// Stand-in for System.Data.SqlServerCe's SqlCeEngine: the database is a SQLite file (see
// SqlCeConnection), made empty by CreateDatabase and compacted by Shrink.
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString)
        {
            _connectionString = SqlCeConnection.ToSqliteConnectionString(connectionString);
        }

        public void CreateDatabase()
        {
            SqliteConnection.CreateFile(new SqliteConnectionStringBuilder(_connectionString).DataSource);
        }

        public void Shrink()
        {
            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            using (SqliteCommand command = new SqliteCommand("VACUUM", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Nothing is held between calls: each call opens and closes its own connection.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
