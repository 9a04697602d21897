// Stand-in for ServiceStack.OrmLite: named connections opened through a dialect provider, with the
// SQL Server dialect provider making SqlClient connections. Only what the program calls is here.
using System.Collections.Generic;
using System.Data;

namespace ServiceStack.OrmLite
{
    public interface IOrmLiteDialectProvider
    {
        IDbConnection CreateConnection(string connectionString, Dictionary<string, string> options);
    }

    public static class OrmLiteConfig
    {
        public static IOrmLiteDialectProvider DialectProvider { get; set; }
    }

    public class OrmLiteConnectionFactory
    {
        private readonly Dictionary<string, KeyValuePair<string, IOrmLiteDialectProvider>> _namedConnections =
            new Dictionary<string, KeyValuePair<string, IOrmLiteDialectProvider>>();

        public void RegisterConnection(string namedConnection, string connectionString, IOrmLiteDialectProvider dialectProvider)
        {
            _namedConnections[namedConnection] = new KeyValuePair<string, IOrmLiteDialectProvider>(connectionString, dialectProvider);
        }

        /// <summary>
        /// A new, open connection of the registered name.
        /// </summary>
        public IDbConnection OpenDbConnection(string namedConnection)
        {
            KeyValuePair<string, IOrmLiteDialectProvider> registered = _namedConnections[namedConnection];
            // Here the dialect provider's connection is returned as it is, whereas OrmLite's
            // factory returns it wrapped in an OrmLiteConnection.
            IDbConnection connection = registered.Value.CreateConnection(registered.Key, null);
            connection.Open();
            return connection;
        }
    }
}

namespace ServiceStack.OrmLite.SqlServer
{
    public class SqlServerOrmLiteDialectProvider : IOrmLiteDialectProvider
    {
        public static SqlServerOrmLiteDialectProvider Instance = new SqlServerOrmLiteDialectProvider();

        public virtual IDbConnection CreateConnection(string connectionString, Dictionary<string, string> options)
        {
            return new System.Data.SqlClient.SqlConnection(connectionString);
        }
    }
}
