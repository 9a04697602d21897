using System.Data;
using ServiceStack.OrmLite;

namespace IrisHH.Repositories
{
    /// <summary>
    /// The OrmLite connections the program registers, for the repositories and services to open.
    /// </summary>
    public static class ConnectionFactory
    {
        public const string ServerConnection = "SERVER";

        private static OrmLiteConnectionFactory _factory;

        public static void RegisterFactory(OrmLiteConnectionFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// A new, open connection to the server database.
        /// </summary>
        public static IDbConnection OpenServer()
        {
            return _factory.OpenDbConnection(ServerConnection);
        }
    }
}
