using System;
using System.Data.Common;
using System.Text;
using Aster.Data.Access;
using Corema.Data.Rules;

namespace Iris.SyncProvider.SyncServices
{
    /// <summary>
    /// The inbox direction of a sync: the handheld's changed rows go to a new basket of the server
    /// inbox (the server database that DbConfig.DbSettings names).
    /// </summary>
    public class InboxSync
    {
        private readonly IrisSynchronizer _parent;
        private readonly DbConnection _deviceConnection;
        private readonly int _collectionid;

        /// <summary>
        /// Rows sent by the most recent inbox sync of the process.
        /// </summary>
        public static int LastRecordsUploaded { get; private set; }

        /// <summary>
        /// The basket made by the most recent inbox sync, null when it sent nothing.
        /// </summary>
        public static CollectionBasket LastBasket { get; private set; }

        public InboxSync(IrisSynchronizer parent, DbConnection deviceConnection, string localPath, int collectionid, DbPlatform platform)
        {
            _parent = parent;
            _deviceConnection = deviceConnection;
            _collectionid = collectionid;
        }

        /// <summary>
        /// Why rows could not be sent, one line each.
        /// </summary>
        public string SyncErrorDetails { get; private set; }

        /// <summary>
        /// Progress goes to the parent's Progress event, where a handler may cancel.
        /// </summary>
        /// <returns>Ok, or PartiallyOk when some rows could not be sent</returns>
        public SyncResult Synchronize(SyncMode syncmode, UploadMode uploadmode, DbPlatform platform)
        {
            StringBuilder errors = new StringBuilder();
            int uploaded;
            LastBasket = null;
            LastRecordsUploaded = 0;
            using (DbConnection server = OpenServer())
            {
                LastBasket = SqlCollectionBasketHelper.UploadChangedRows(_deviceConnection, server, _collectionid,
                    (processed, message) => _parent.OnProgress(processed, message), errors, out uploaded);
            }

            LastRecordsUploaded = uploaded;
            SyncErrorDetails = errors.ToString();
            return errors.Length == 0 ? SyncResult.Ok : SyncResult.PartiallyOk;
        }

        /// <summary>
        /// Sets Handled on each basket that the server has processed.
        /// </summary>
        public void GetBasketStatusFromServer(CollectionBaskets baskets)
        {
            using (DbConnection server = OpenServer())
            {
                foreach (CollectionBasket basket in baskets)
                {
                    using (DbCommand cmd = SqlDbHelper.CreateCommand(server, "SELECT Handled FROM Basket WHERE BasketId = @BasketId", "@BasketId", basket.BasketId))
                    {
                        object handled = cmd.ExecuteScalar();
                        basket.Handled = handled != null && handled != DBNull.Value && Convert.ToBoolean(handled);
                    }
                }
            }
        }

        private static DbConnection OpenServer()
        {
            DbConnection server = new DataSetAccess(DbConfig.DbSettings).DbConnection;
            server.Open();
            return server;
        }
    }
}
