using System.Configuration;
using System.Data;
using System.Data.Common;
using Aster.Data.Access;
using Iris.SyncProvider.SyncServices;

namespace Corema.Data.Rules
{
    /// <summary>
    /// Logs a user on against the server's UserCred table.
    /// </summary>
    public class UserCredDataSetRules
    {
        private readonly ConnectionStringSettings _settings;

        /// <param name="settings">The server database</param>
        /// <param name="lookupData">The program's lookup data; a logon does not need it</param>
        public UserCredDataSetRules(ConnectionStringSettings settings, DataSet lookupData)
        {
            _settings = settings;
        }

        public bool Logon(DataSet userCred, string user, string password)
        {
            return Logon(userCred, user, password, false);
        }

        /// <summary>
        /// Accepts a known user with the right password, or without password under single sign-on.
        /// The user's row is put into userCred.
        /// </summary>
        public bool Logon(DataSet userCred, string user, string password, bool singleSignOn)
        {
            DataTable table;
            using (DbConnection conn = new DataSetAccess(_settings).DbConnection)
            {
                conn.Open();
                table = SqlDbHelper.ExecuteDataTable(conn, "SELECT * FROM UserCred WHERE UserName = @UserName", "@UserName", user);
            }

            if (table.Rows.Count == 0 || !singleSignOn && !Equals(table.Rows[0]["Password"], password))
                return false;

            table.TableName = "UserCred";
            userCred.Clear();
            userCred.Merge(table);
            return true;
        }
    }
}
