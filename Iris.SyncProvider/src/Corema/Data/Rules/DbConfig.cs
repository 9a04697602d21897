using System.Configuration;

namespace Corema.Data.Rules
{
    /// <summary>
    /// Where the server database is: the connection string IrisDb of the app config, provider name
    /// included.
    /// </summary>
    public static class DbConfig
    {
        public const string ConnectionName = "IrisDb";

        /// <summary>
        /// The server database's connection settings; set by InitDbConn, or directly by a host
        /// that keeps them elsewhere.
        /// </summary>
        public static ConnectionStringSettings DbSettings { get; set; }

        public static void InitDbConn()
        {
            DbSettings = ConfigurationManager.ConnectionStrings[ConnectionName];
        }
    }
}
