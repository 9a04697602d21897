/*
 * Console entry point that runs one sync when it is started with the SYNCH command. Synch sets up
 * the database connection and logs on, first with Windows single sign-on and then with the user
 * and password from the arguments. It then registers the OrmLite connection factory, passes
 * args[1] to SyncService.SendToInbox, and returns the job id as the process exit code.
 */
using FloriaAppMan.Services;
using IrisHH.BusinessLayer.Services;
using IrisHH.Repositories;
using ServiceStack.OrmLite;
using ServiceStack.OrmLite.SqlServer;
using System;
using System.Threading.Tasks;
using FloriaAppMan.Internal;
using Corema.Data.Rules;
using WinApp.Forms.AppConfig;

namespace FloriaAppManTerm
{
    class Program
    {
        static readonly LoggingService LoggingService = new LoggingService();

        static void Main(string[] args)
        {
            // With no arguments the command is empty: it is logged and does nothing.
            string command = args.Length > 0 ? args[0] : string.Empty;
            LoggingService.Info("FloriaAppManTerm: " + command);
           
            try
            {
                if (command == "SYNCH")
                {
                    // Wait blocks until the sync ends, and any failure arrives wrapped in an
                    // AggregateException. It is logged below and not rethrown.
                    Synch(args).Wait();
                }
            }
            catch (Exception exp)
            {
                LoggingService.Error(exp, "FloriaAppManTerm: EXCEPTION" + command);
            }
        }

        private static async Task Synch(string[] args)
        {
            DbConfig.InitDbConn();
            UserCredDataSetRules dataSetRules = new UserCredDataSetRules(DbConfig.DbSettings, StaticDataSet.LookupData);

            LoggingService.Info("Try Single sign-on");
            // When single sign-on fails, args[2] and args[3] are read as user and password, so
            // both must be present. A missing one throws into Main's catch.
            if (dataSetRules.Logon(StaticDataSet.UserCred, Environment.UserName, string.Empty, GlobalOptions.SingleSignOn))
            {
                LoggingService.Info("Try Single sign-on returned true");
            }
            else if (dataSetRules.Logon(StaticDataSet.UserCred, args[2], args[3]) == false)
            {
                LoggingService.Info("FloriaAppManTerm: Login failed");
                // Returning here leaves the exit code at 0.
                return;
            }

            // This runs after InitDbConn because it reads DbConfig.DbSettings.
            RegisterServiceStack();

            SyncService service = new SyncService(new LoggingService());
            await service.SendToInbox(args[1], new Progress<string>(r => LoggingService.Info("FloriaAppManTerm: " + r)), new System.Threading.CancellationToken());

            // The caller gets the job id as the process exit code.
            Environment.ExitCode = service.JobId;
        }

        public static void RegisterServiceStack()
        {
            SqlServerOrmLiteDialectProviderEx.Instance = new SqlServerOrmLiteDialectProviderEx(new Aster.Data.Access.DataSetAccess(DbConfig.DbSettings).DbConnection);
            OrmLiteConfig.DialectProvider = SqlServerOrmLiteDialectProvider.Instance;
            var connectionFactory = new OrmLiteConnectionFactory();
            // This registers the named connection "SERVER" with an empty connection string, using
            // the provider built above.
            connectionFactory.RegisterConnection("SERVER", string.Empty, SqlServerOrmLiteDialectProviderEx.Instance);
            ConnectionFactory.RegisterFactory(connectionFactory);        
        }
    }
}
