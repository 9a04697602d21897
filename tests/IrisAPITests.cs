/*
 * Tests the Iris API client classes, which run SQL-like queries against the server database
 * through the HTTP listener that ServerDatabase starts. Query opens a connection for the seeded
 * user and collection 7, runs one command and turns each result row into comma-joined text,
 * writing "photo" for byte arrays so blob columns compare as plain strings. The tests cover WHERE
 * filtering with and without parameters, the comparison rules of CriteriaParser, rejected queries
 * and users, and reading the sync version through DbConfigAccess.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using Corema.Data.Access;
using Corema.Data.Rules;
using Iris.SyncProvider.IrisAPIProvider;
using Xunit;

namespace Iris.Tests
{
    public class IrisAPITests
    {
        private static string[] Query(string sql, params IrisAPIParameter[] parameters)
        {
            using (IrisAPIConnection conn = new IrisAPIConnection("anna", 7))
            {
                conn.Open();
                IrisAPICommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddRange(parameters);
                // A null column becomes empty text, as in the two commas of the second plant's
                // missing photo.
                return cmd.ExecuteDataTable().Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray.Select(v => v is byte[] ? "photo" : v.ToString()))).ToArray();
            }
        }

        [Fact]
        public void AQueryReturnsTheRowsThatSatisfyItsWhereClause()
        {
            using (ServerDatabase server = new ServerDatabase())
            {
                // The parameter leaves out plant 3, which belongs to collection 8.
                Assert.Equal(new[] { "1,7,1,1,Rosa,photo,False", "2,7,2,1,Tulipa,,False" },
                    Query("SELECT * FROM Plant_CF WHERE CollectionId = @CollectionId", new IrisAPIParameter("@CollectionId", 7)));
                // Values can also be written inline; GardenId below 2 keeps only the first plant
                // of collection 7.
                Assert.Equal(new[] { "Rosa" }, Query("SELECT PlantName FROM Plant_CF WHERE CollectionId = 7 AND GardenId < 2"));
                // Keywords are accepted in lower case.
                Assert.Equal(2, Query("select * from Garden_CF").Length);

                server.Execute("UPDATE Plant_CF SET PlantName = '' WHERE PlantId = 2");
                // An empty text parameter matches the name emptied by the update.
                Assert.Equal(new[] { "2" }, Query("SELECT PlantId FROM Plant_CF WHERE PlantName = @Name", new IrisAPIParameter("@Name", "")));
            }
        }

        [Fact]
        public void ComparesNumbersDatesTextAndNullColumns()
        {
            using (new ServerDatabase())
            {
                // A null column is equal to any value; "<" and ">" compare numbers as numbers and text by culture.
                Assert.Equal(new[] { "1", "3" }, Query("SELECT PlantId FROM Plant_CF WHERE PlaceId = 1 AND GardenId = 1"));
                // Compared as numbers, so only plant 3 is greater than 2.
                Assert.Equal(new[] { "3" }, Query("SELECT PlantId FROM Plant_CF WHERE PlantId > 2"));
                // The bare word is compared as text: "Iris" and "Rosa" sort before it, "Tulipa"
                // after.
                Assert.Equal(new[] { "1", "3" }, Query("SELECT PlantId FROM Plant_CF WHERE PlantName < Sa"));
                Assert.Equal(new[] { "2" }, Query("SELECT PlantId FROM Plant_CF WHERE PlantName > Rosa"));

                DataTable baskets = new DataTable();
                baskets.Columns.Add("Created", typeof(DateTime));
                baskets.Rows.Add(new DateTime(2026, 3, 1));
                // The parser takes the query already split on spaces plus an empty parameter
                // collection, and compares the date tokens with the DateTime column as dates.
                CriteriaParser parser = new CriteriaParser("SELECT * FROM Basket WHERE Created > 2026-02-01 AND Created < 2026-04-01".Split(' '), new IrisAPIParameterCollection());
                parser.Parse();
                Assert.True(parser.HasCriteria);
                // Where holds the parsed criteria, and the row's date lies between both bounds; a
                // single item with a later lower bound is not met.
                Assert.True(CriteriaParser.CriteriaItem.IsSatisfied(parser.Where, baskets.Rows[0]));
                Assert.False(new CriteriaParser.CriteriaItem(new[] { "Created", ">", "2026-03-02" }, 0).IsSatisfied(baskets.Rows[0]));
            }
        }

        [Fact]
        public void RejectsAnEmptyWhereAndAnUnknownUser()
        {
            using (new ServerDatabase())
            {
                // A WHERE with nothing after it and a bare table name both throw QueryException.
                Assert.Throws<IrisAPIQuery.QueryException>(() => Query("SELECT * FROM Plant_CF WHERE"));
                Assert.Throws<IrisAPIQuery.QueryException>(() => Query("Plant_CF"));
                // A user the server doesn't know is rejected on Open with a WebException from the
                // HTTP call.
                Assert.Throws<WebException>(() => new IrisAPIConnection("bob", 7).Open());
            }
        }

        [Fact]
        public void ReadsTheServersSyncVersion()
        {
            using (ServerDatabase server = new ServerDatabase())
            {
                // The version is read from SysConfig through the settings ServerDatabase sets;
                // once those rows are deleted it reads as null.
                using (DbConfigAccess access = new DbConfigAccess(DbConfig.DbSettings))
                    Assert.Equal("3.4.0", access.SyncVersion);
                server.Execute("DELETE FROM SysConfig");
                using (DbConfigAccess access = new DbConfigAccess(DbConfig.DbSettings))
                    Assert.Null(access.SyncVersion);
            }
        }
    }
}
