/*
 * Runs the FloriaAppManTerm command-line program under Mono as a child process against a freshly
 * seeded server database. Run writes the program's config file first, so each start sees the
 * SingleSignOn flag and database path its test chose, and it returns the exit code with the
 * captured standard output. HandheldWithTwoChangedRows builds a handheld SQLite database with two
 * changed plant rows and adds basket 4 on the server, so the basket a sync creates gets id 5. The
 * tests check exit codes, log lines and the rows that reach InboxPlant.
 */
using System;
using System.Diagnostics;
using System.IO;
using Iris.SyncProvider;
using Xunit;

namespace Iris.Tests
{
    public class FloriaAppManTermTests
    {
        /// <summary>
        /// Runs the program under Mono with an App.config naming the test's server database.
        /// </summary>
        private static int Run(bool singleSignOn, out string output, params string[] args)
        {
            // The config is rewritten on every call and must exist before the process starts; its
            // connection string names the same SQLite file that ServerDatabase seeds, which is how
            // the program and the assertions share data.
            File.WriteAllText("FloriaAppManTerm.exe.config", string.Format(
                "<configuration><appSettings><add key=\"SingleSignOn\" value=\"{0}\" /></appSettings><connectionStrings>" +
                "<add name=\"IrisDb\" connectionString=\"Data Source={1}\" providerName=\"Mono.Data.Sqlite\" /></connectionStrings></configuration>",
                singleSignOn ? "true" : "false", ServerDatabase.File));
            // UseShellExecute has to be false for RedirectStandardOutput to take effect; the
            // output is captured so tests can search the log text.
            ProcessStartInfo start = new ProcessStartInfo("mono", "FloriaAppManTerm.exe " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process program = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe; ReadToEnd returns only once the program closes its output.
                output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return program.ExitCode;
            }
        }

        private static string HandheldWithTwoChangedRows(ServerDatabase server)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db3");
            // Installs the handheld database for collection 7 in Android folder mode without
            // images, at the random .db3 path, which is opened below as SQLite.
            Assert.Equal(SyncResult.Ok, new IrisSynchronizer().InstallDatabase("anna", 7, 0, ImageSyncMode.WithoutImages, UploadMode.AndroidFolder, path));
            // With basket 4 already on the server for collection 7, the sync must create basket 5,
            // the exit code the SYNCH tests expect.
            server.Execute("INSERT INTO Basket VALUES (4, 7, 1, NULL)");
            // Marks every plant row changed; the seed has two plants in collection 7, which gives
            // "2 of 2" in the log.
            IrisSynchronizerTests.Query(DbPlatform.SQLite, path, "UPDATE Plant_CF SET Changed = 1");
            return path;
        }

        [Fact]
        public void SynchSendsTheChangedRowsAndExitsWithTheBasketId()
        {
            using (ServerDatabase server = new ServerDatabase())
            {
                string output;
                // The exit code is the new basket id, and both changed rows land in InboxPlant
                // under it.
                Assert.Equal(5, Run(false, out output, "SYNCH", HandheldWithTwoChangedRows(server), "anna", "secret"));
                Assert.Contains("INFO Try Single sign-on", output);
                Assert.Contains("INFO FloriaAppManTerm: 2 of 2 changed rows sent", output);
                Assert.Equal(2L, server.Scalar("SELECT COUNT(*) FROM InboxPlant WHERE BasketId = 5"));
            }
        }

        [Fact]
        public void LogsOnWithPasswordOrBySingleSignOn()
        {
            using (ServerDatabase server = new ServerDatabase())
            {
                string path = HandheldWithTwoChangedRows(server), output;
                // Gives the account running the tests a credential row with a different password,
                // so single sign-on has a user to find.
                server.Execute("INSERT INTO UserCred VALUES ('" + Environment.UserName + "', 'other')");
                // With single sign-on off, a wrong password is logged as a failed login, the exit
                // code is 0 and nothing reaches the inbox.
                Assert.Equal(0, Run(false, out output, "SYNCH", path, "anna", "wrong"));
                Assert.Contains("FloriaAppManTerm: Login failed", output);
                Assert.Equal(0L, server.Scalar("SELECT COUNT(*) FROM InboxPlant"));

                // With it on, the same wrong password still leads to basket 5 through single
                // sign-on.
                Assert.Equal(5, Run(true, out output, "SYNCH", path, "anna", "wrong"));
                Assert.Contains("Try Single sign-on returned true", output);
            }
        }

        [Fact]
        public void AnotherCommandIsOnlyLogged()
        {
            string output;
            // A command other than SYNCH only logs its name as the last output line and exits with
            // 0; no server database is built for it.
            Assert.Equal(0, Run(false, out output, "SEND"));
            Assert.EndsWith("INFO FloriaAppManTerm: SEND", output.Trim());
        }
    }
}
