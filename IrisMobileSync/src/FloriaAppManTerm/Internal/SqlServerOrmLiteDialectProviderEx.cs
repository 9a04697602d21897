using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ServiceStack.OrmLite.SqlServer;

namespace FloriaAppMan.Internal
{
    /// <summary>
    /// The dialect provider the program registers: its connections are made like the connection it
    /// was given, by the same provider and, where none is registered, with the same connection string.
    /// </summary>
    public class SqlServerOrmLiteDialectProviderEx : SqlServerOrmLiteDialectProvider
    {
        private readonly DbConnection _template;

        public SqlServerOrmLiteDialectProviderEx(DbConnection template)
        {
            _template = template;
        }

        public new static SqlServerOrmLiteDialectProviderEx Instance { get; set; }

        public override IDbConnection CreateConnection(string connectionString, Dictionary<string, string> options)
        {
            DbConnection connection = (DbConnection)Activator.CreateInstance(_template.GetType());
            connection.ConnectionString = string.IsNullOrEmpty(connectionString) ? _template.ConnectionString : connectionString;
            return connection;
        }
    }
}
