/*
 * Builds the server SQLite database that every test uses: the constructor deletes the shared file,
 * runs the schema script plus seed rows, starts the API HTTP listener once per process and points
 * DbConfig.DbSettings at the file. Execute and Scalar each open a short-lived connection, so
 * tests, the listener and the program under test all work on the same file. Dispose deletes the
 * file, while the listener keeps running for later tests.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using Corema.Data.Rules;
using Mono.Data.Sqlite;

namespace Iris.Tests
{
    /// <summary>
    /// A new server database made from database/server.sql for each test, named by DbConfig.DbSettings
    /// and served by the Iris API stand-in at the test config's IrisApiUrl.
    /// </summary>
    public sealed class ServerDatabase : IDisposable
    {
        /// <summary>
        /// A single fixed path for every test; the assembly attribute turns off parallel tests, so
        /// two tests never share it at once.
        /// </summary>
        public static readonly string File = Path.Combine(Path.GetTempPath(), "iris-tests-server.db");
        /// <summary>
        /// Static, so the listener is started by the first instance and kept by all later ones.
        /// </summary>
        private static HttpListener _server;

        public ServerDatabase()
        {
            System.IO.File.Delete(File);
            // The seed puts two plants in collection 7 and one in collection 8, and gives a garden
            // and a code list entry pipe-separated language variants.
            Execute(System.IO.File.ReadAllText("server.sql") +
                "INSERT INTO UserCred VALUES ('anna', 'secret');" +
                "INSERT INTO Garden_CF VALUES (1, 'North'), (2, 'South|Sud');" +
                "INSERT INTO CultPlace_CF VALUES (1, 'Bed 1');" +
                "INSERT INTO CodeList_CF VALUES (1, 'Tree|Baum|Arbre');" +
                "INSERT INTO Plant_CF VALUES (1, 7, 1, 1, 'Rosa', X'0102', 0), (2, 7, 2, 1, 'Tulipa', NULL, 0), (3, 8, 1, NULL, 'Iris', NULL, 0);");
            if (_server == null)
                _server = IrisApiServer.Program.Start(ConfigurationManager.AppSettings["IrisApiUrl"], File);
            // Set on every construction, after the listener is running.
            DbConfig.DbSettings = new ConnectionStringSettings(DbConfig.ConnectionName, "Data Source=" + File, "Mono.Data.Sqlite");
        }

        public void Execute(string sql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + File))
            using (SqliteCommand cmd = new SqliteCommand(sql, conn))
            {
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public object Scalar(string sql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + File))
            using (SqliteCommand cmd = new SqliteCommand(sql, conn))
            {
                conn.Open();
                // SQLite returns COUNT results as long values, which is why the tests compare with
                // 2L and 0L.
                return cmd.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            System.IO.File.Delete(File);
        }
    }
}
