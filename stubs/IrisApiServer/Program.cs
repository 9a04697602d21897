// Stand-in for the Iris API, the portal's web API, reading the server database (a SQLite file):
//   GET <prefix>login?user=<name>   200 for a user of the table UserCred, 403 otherwise
//   GET <prefix>tables/<name>       the published table <name> (a *_CF table) as DataTable XML with its schema
// Usage: mono IrisApiServer.exe http://localhost:<port>/ <server database file>
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace IrisApiServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Iris API stand-in on " + args[0] + " reading " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves the database on the prefix from the thread pool until the listener is closed.
        /// </summary>
        public static HttpListener Start(string prefix, string databaseFile)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            AsyncCallback accept = null;
            accept = result =>
            {
                try
                {
                    HttpListenerContext context = listener.EndGetContext(result);
                    listener.BeginGetContext(accept, null);
                    Answer(context, databaseFile);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (HttpListenerException)
                {
                }
            };
            listener.BeginGetContext(accept, null);
            return listener;
        }

        private static void Answer(HttpListenerContext context, string databaseFile)
        {
            string[] path = context.Request.Url.AbsolutePath.TrimEnd('/').Split('/');
            string answer = null;
            try
            {
                using (SqliteConnection connection = new SqliteConnection("Data Source=" + databaseFile))
                {
                    connection.Open();
                    if (path[path.Length - 1] == "login")
                    {
                        if (Count(connection, "SELECT COUNT(*) FROM UserCred WHERE UserName = @Name", context.Request.QueryString["user"]) > 0)
                            answer = "OK";
                    }
                    else if (path.Length > 1 && path[path.Length - 2] == "tables")
                    {
                        answer = TableXml(connection, Uri.UnescapeDataString(path[path.Length - 1]));
                    }
                }

                context.Response.StatusCode = answer == null ? 403 : 200;
            }
            catch (Exception error)
            {
                context.Response.StatusCode = 500;
                answer = error.Message;
            }

            byte[] body = Encoding.UTF8.GetBytes(answer ?? "Forbidden");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static long Count(SqliteConnection connection, string sql, string name)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@Name", name);
                return (long)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Only the published tables are served; null for any other name.
        /// </summary>
        private static string TableXml(SqliteConnection connection, string name)
        {
            if (!name.EndsWith("_CF") || Count(connection, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @Name", name) == 0)
                return null;

            DataTable table = new DataTable(name);
            using (SqliteCommand command = new SqliteCommand("SELECT * FROM \"" + name + "\"", connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                table.Load(reader);
            }

            using (StringWriter writer = new StringWriter())
            {
                table.WriteXml(writer, XmlWriteMode.WriteSchema);
                return writer.ToString();
            }
        }
    }
}
