using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using Iris.SyncProvider.IrisAPIProvider;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;

namespace Iris.SyncProvider.SyncServices
{
    /// <summary>
    /// The outbox direction of a sync: the code tables are downloaded from the Iris API and applied
    /// to the handheld database, raising the Sync Framework events through the parent's handlers.
    /// </summary>
    public class OutboxSync
    {
        /// <summary>
        /// The code tables; the first column of each is its key.
        /// </summary>
        public static readonly string[] CodeTables = { "CodeList_CF", "CultPlace_CF", "Garden_CF" };

        private readonly IrisSynchronizer _parent;
        private readonly IrisAPIConnection _serverConnection;
        private readonly string _localPath;

        public OutboxSync(IrisSynchronizer parent, IrisAPIConnection serverConnection, string localPath)
        {
            _parent = parent;
            _serverConnection = serverConnection;
            _localPath = localPath;
        }

        /// <summary>
        /// A new code row is inserted; a row that the handheld holds with other values is a
        /// ClientUpdateServerUpdate conflict, written over only when the handler asks for
        /// RetryWithForceWrite; a row that cannot be written is skipped when the handler answers
        /// Continue.
        /// </summary>
        /// <returns>Ok, or Failed when the download fails</returns>
        public SyncResult Synchronize(SyncMode syncmode, UploadMode uploadmode, DbPlatform platform)
        {
            DataSet changes = new DataSet();
            try
            {
                foreach (string name in CodeTables)
                {
                    IrisAPICommand cmd = _serverConnection.CreateCommand();
                    cmd.CommandText = "SELECT * FROM " + name;
                    DataTable table = cmd.ExecuteDataTable();
                    table.TableName = name;
                    changes.Tables.Add(table);
                }
            }
            catch (WebException)
            {
                return SyncResult.Failed;
            }

            _parent.onChangesSelected(this, new ApplyingChangesEventArgs(changes));

            SyncStatistics statistics = new SyncStatistics();
            using (DbConnection device = SqlDbHelper.CreateDbConnection(platform, _localPath))
            {
                device.Open();
                for (int t = 0; t < changes.Tables.Count; t++)
                {
                    foreach (DataRow row in changes.Tables[t].Rows)
                    {
                        statistics.TotalChangesDownloaded++;
                        Apply(device, row, statistics);
                    }
                    _parent.syncAgent_SessionProgress(this, new SessionProgressEventArgs((t + 1) * 100 / changes.Tables.Count));
                }
            }

            _parent.OnAfterSynchronizing(statistics);
            return SyncResult.Ok;
        }

        private void Apply(DbConnection device, DataRow row, SyncStatistics statistics)
        {
            DataTable table = row.Table;
            string[] columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            DataTable existing = SqlDbHelper.ExecuteDataTable(device,
                string.Format("SELECT * FROM {0} WHERE {1} = @{1}", table.TableName, columns[0]), "@" + columns[0], row[0]);
            if (existing.Rows.Count > 0)
            {
                if (columns.All(c => Convert.ToString(existing.Rows[0][c]) == Convert.ToString(row[c])))
                    return;
                ApplyChangeFailedEventArgs conflict = new ApplyChangeFailedEventArgs(new SyncConflict(ConflictType.ClientUpdateServerUpdate), ApplyAction.Continue);
                _parent.OnApplyChangesFailed(this, conflict);
                if (conflict.Action != ApplyAction.RetryWithForceWrite)
                    return;
            }

            try
            {
                if (existing.Rows.Count == 0)
                    SqlDbHelper.InsertRow(device, table.TableName, row);
                else
                    SqlDbHelper.ExecuteNonQuery(device, string.Format("UPDATE {0} SET {1} WHERE {2} = @{2}", table.TableName,
                        string.Join(", ", columns.Select(c => c + " = @" + c)), columns[0]), SqlDbHelper.ParametersOf(row));
                statistics.DownloadChangesApplied++;
            }
            catch (DbException)
            {
                ApplyChangeFailedEventArgs failed = new ApplyChangeFailedEventArgs(new SyncConflict(ConflictType.ErrorsOccurred), ApplyAction.Continue);
                _parent.OnApplyChangesFailed(this, failed);
                if (failed.Action != ApplyAction.Continue)
                    throw;
                statistics.DownloadChangesFailed++;
            }
        }
    }
}
