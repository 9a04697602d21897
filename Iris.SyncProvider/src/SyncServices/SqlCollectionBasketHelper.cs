using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Iris.SyncProvider.SyncServices
{
    /// <summary>
    /// The baskets of a handheld database (table CollectionBasket_CF), and the upload of its changed
    /// rows into a new basket of the server inbox.
    /// </summary>
    public static class SqlCollectionBasketHelper
    {
        public static CollectionBaskets GetUnhandledBaskets(DbConnection conn)
        {
            CollectionBaskets baskets = new CollectionBaskets();
            foreach (DataRow row in SqlDbHelper.ExecuteDataTable(conn, "SELECT BasketId FROM CollectionBasket_CF WHERE Handled = 0").Rows)
                baskets.Add(new CollectionBasket { BasketId = Convert.ToInt32(row[0]) });
            return baskets;
        }

        /// <summary>
        /// Marks the baskets that the server has handled.
        /// </summary>
        public static void UpdateHandledBaskets(DbConnection conn, CollectionBaskets baskets)
        {
            foreach (CollectionBasket basket in baskets.Where(b => b.Handled))
                SqlDbHelper.ExecuteNonQuery(conn, "UPDATE CollectionBasket_CF SET Handled = 1 WHERE BasketId = @BasketId", "@BasketId", basket.BasketId);
        }

        public static void InsertBaskets(DbConnection conn, CollectionBaskets baskets)
        {
            foreach (CollectionBasket basket in baskets)
                SqlDbHelper.ExecuteNonQuery(conn, "INSERT INTO CollectionBasket_CF (BasketId, Handled) VALUES (@BasketId, @Handled)",
                    "@BasketId", basket.BasketId, "@Handled", basket.Handled);
        }

        /// <summary>
        /// Sends the plants the handheld changed (Changed = 1) into a new basket of the server inbox
        /// and clears their flags. A row that cannot be sent keeps its flag and is described in
        /// errors. progress gets the percentage sent and a message after each row.
        /// </summary>
        /// <returns>The new basket, or null when no row was changed</returns>
        public static CollectionBasket UploadChangedRows(DbConnection deviceConnection, DbConnection serverConnection, int collectionId,
            Action<int, string> progress, StringBuilder errors, out int uploaded)
        {
            uploaded = 0;
            DataTable changed = SqlDbHelper.ExecuteDataTable(deviceConnection, "SELECT * FROM Plant_CF WHERE Changed = 1");
            if (changed.Rows.Count == 0)
                return null;

            CollectionBasket basket = new CollectionBasket();
            using (DbCommand cmd = SqlDbHelper.CreateCommand(serverConnection, "SELECT COALESCE(MAX(BasketId), 0) + 1 FROM Basket"))
                basket.BasketId = Convert.ToInt32(cmd.ExecuteScalar());
            SqlDbHelper.ExecuteNonQuery(serverConnection, "INSERT INTO Basket (BasketId, CollectionId, Handled, Created) VALUES (@BasketId, @CollectionId, 0, @Created)",
                "@BasketId", basket.BasketId, "@CollectionId", collectionId, "@Created", DateTime.Now);

            changed.Columns.Add("BasketId", typeof(int));
            for (int r = 0; r < changed.Rows.Count; r++)
            {
                DataRow row = changed.Rows[r];
                row["BasketId"] = basket.BasketId;
                try
                {
                    SqlDbHelper.InsertRow(serverConnection, "InboxPlant", row);
                    SqlDbHelper.ExecuteNonQuery(deviceConnection, "UPDATE Plant_CF SET Changed = 0 WHERE PlantId = @PlantId", "@PlantId", row["PlantId"]);
                    uploaded++;
                }
                catch (DbException error)
                {
                    errors.AppendLine(string.Format("Plant {0}: {1}", row["PlantId"], error.Message));
                }
                progress((r + 1) * 100 / changed.Rows.Count, string.Format("{0} of {1} changed rows sent", r + 1, changed.Rows.Count));
            }

            return basket;
        }
    }
}
