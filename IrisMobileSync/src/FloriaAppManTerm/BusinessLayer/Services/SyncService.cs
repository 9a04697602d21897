using System;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FloriaAppMan.Services;
using Iris.SyncProvider;
using Iris.SyncProvider.SyncServices;
using IrisHH.Repositories;

namespace IrisHH.BusinessLayer.Services
{
    /// <summary>
    /// Sends a handheld database's changed rows to the server inbox.
    /// </summary>
    public class SyncService
    {
        private readonly LoggingService _loggingService;

        public SyncService(LoggingService loggingService)
        {
            _loggingService = loggingService;
        }

        /// <summary>
        /// The basket made by the last SendToInbox, 0 when it sent nothing.
        /// </summary>
        public int JobId { get; private set; }

        /// <summary>
        /// Uploads the changed rows of the handheld database file (.sdf or .db3) into a new basket
        /// of the server inbox over the registered SERVER connection, and records the basket in
        /// the file. Each row sent is reported; the token stops the upload between rows.
        /// </summary>
        public Task SendToInbox(string databaseFile, IProgress<string> progress, CancellationToken token)
        {
            return Task.Run(() =>
            {
                if (!File.Exists(databaseFile))
                    throw new FileNotFoundException("Handheld database not found", databaseFile);
                DbPlatform platform = DatabaseFileManager.DataFileIsAvailable(databaseFile) == DatabaseFileManager.DataFileMode.SQLiteFile
                    ? DbPlatform.SQLite : DbPlatform.SqlCe;
                StringBuilder errors = new StringBuilder();
                int uploaded;
                using (DbConnection device = SqlDbHelper.CreateDbConnection(platform, databaseFile))
                using (DbConnection server = (DbConnection)ConnectionFactory.OpenServer())
                {
                    device.Open();
                    CollectionBasket basket = SqlCollectionBasketHelper.UploadChangedRows(device, server, SqlSyncHelper.GetCurrentCollectionId(device),
                        (processed, message) =>
                        {
                            token.ThrowIfCancellationRequested();
                            progress.Report(message);
                        }, errors, out uploaded);
                    if (basket != null)
                    {
                        SqlCollectionBasketHelper.InsertBaskets(device, new CollectionBaskets { basket });
                        JobId = basket.BasketId;
                    }
                }

                _loggingService.Info(string.Format("{0} rows sent to basket {1}", uploaded, JobId));
                if (errors.Length > 0)
                    _loggingService.Info(errors.ToString());
            }, token);
        }
    }
}
