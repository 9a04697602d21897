using System.Data;
using System.Data.Common;

namespace Iris.SyncProvider.IrisAPIProvider
{
    /// <summary>
    /// A SELECT on a table of the Iris API; @names in the WHERE clause take the Parameters' values.
    /// </summary>
    public class IrisAPICommand
    {
        private readonly IrisAPIConnection _connection;

        public IrisAPICommand(IrisAPIConnection connection)
        {
            _connection = connection;
            Parameters = new IrisAPIParameterCollection();
        }

        public string CommandText { get; set; }

        public DbParameterCollection Parameters { get; private set; }

        /// <summary>
        /// The rows of the table that satisfy the WHERE clause.
        /// </summary>
        public DataTable ExecuteDataTable()
        {
            return new IrisAPIQuery(_connection, CommandText, Parameters).Execute();
        }
    }
}
