using System.Configuration;
using System.Data.Common;

namespace Aster.Data.Access
{
    /// <summary>
    /// Opens the database that connection settings name, through the ADO.NET provider they name.
    /// </summary>
    public class DataSetAccess
    {
        private readonly ConnectionStringSettings _settings;

        public DataSetAccess(ConnectionStringSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// A new, closed connection made by the settings' provider factory.
        /// </summary>
        public DbConnection DbConnection
        {
            get
            {
                DbConnection connection = DbProviderFactories.GetFactory(_settings.ProviderName).CreateConnection();
                connection.ConnectionString = _settings.ConnectionString;
                return connection;
            }
        }
    }
}
