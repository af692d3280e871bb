/*
 * Checks the built program end to end: each test builds SQLite files named Numbers.mdb in the home
 * data folder and in folders named by Mono registry values, runs the exe under mono with HOME set
 * to a private home, and then reads its output and the rows in each file. Every test gets its own
 * folder under the temp path, which Dispose removes. Set-up calls (MakeDatabase,
 * WriteRegistryValue) must come before Run, and Rows is read after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace InsertKosovo00383.Tests
{
    /// <summary>
    /// Starts the built exe with mono, as its users do, in a fresh home folder two levels deep
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// BaseDirectory is the test output folder, such as tests/bin/Debug/&lt;framework&gt;/;
        /// four steps up reach the repository root.
        /// </summary>
        private static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// The parent folder's name is the build configuration, so the exe from the same
        /// configuration as the tests is started.
        /// </summary>
        private static readonly string Exe = Path.Combine(RepoRoot, "src/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/InsertKosovo00383.exe");
        /// <summary>
        /// Run requires the output, with trailing whitespace trimmed, to end with this line.
        /// </summary>
        private const string Closing = "Fertig. Bitte beliebige Taste drücken...";

        /// <summary>
        /// A new Guid per test instance keeps tests from sharing files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "kosovo-" + Guid.NewGuid().ToString("N"));
        private readonly string home;
        private readonly string homeData;

        public ProgramTests()
        {
            home = Path.Combine(root, "home", "user");
            homeData = Path.Combine(home, "Callshop Manager", "Data");
        }

        public void Dispose()
        {
            // Pooled SQLite connections would keep the Numbers.mdb files open, and the recursive
            // delete could then fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }

        [Fact]
        public void FindsHomeFolderAndRegistryDatabasesAndAddsBothNumbersOnce()
        {
            string fromValue = Path.Combine(root, "value");
            string fromOptions = Path.Combine(root, "options");
            MakeDatabase(homeData);
            MakeDatabase(fromValue);
            MakeDatabase(fromOptions);
            // An empty subkey writes the value on the application key itself, and "options" writes
            // it on its subkey, so both lookups are covered.
            WriteRegistryValue("", "DatabasePath", fromValue);
            WriteRegistryValue("options", "DB Path", fromOptions);

            string output = Run();

            foreach (string folder in new[] { homeData, fromValue, fromOptions })
            {
                Assert.Contains("Opening database '" + Path.Combine(folder, "Numbers.mdb") + "'", output);
                // The rate columns are compared through double.ToString, so 0.149 appears as
                // written.
                Assert.Equal(new[] { "00383|Kosovo|0.149|0.26", "003834|Kosovo|0.459|0.54" }, Rows(folder));
            }
            Assert.DoesNotContain("already existent", output);
        }

        [Fact]
        public void SkipsNumbersThatAreThereAlready()
        {
            // The existing row has other rates, and the check below shows they are kept and not
            // overwritten.
            MakeDatabase(homeData, "INSERT INTO Numbers VALUES ('00383', 'Kosovo', 0.1, 0.2)");

            string output = Run();

            Assert.Contains("  '00383' already existent in file 1 times", output);
            Assert.DoesNotContain("'003834' already existent", output);
            Assert.Equal(new[] { "00383|Kosovo|0.1|0.2", "003834|Kosovo|0.459|0.54" }, Rows(homeData));

            // On the second run both numbers are present, so the row count must stay at two.
            output = Run();

            Assert.Contains("  '003834' already existent in file 1 times", output);
            Assert.Equal(2, Rows(homeData).Count);
        }

        [Fact]
        public void ReportsFileThatIsNoDatabaseOrHasNoNumbersTableAndGoesOn()
        {
            string bad = Path.Combine(root, "bad");
            string noTable = Path.Combine(root, "notable");
            Directory.CreateDirectory(bad);
            // Plain text gives a file that fails to open as a database.
            File.WriteAllText(Path.Combine(bad, "Numbers.mdb"), "this file is no database, only some text");
            // Renaming the table leaves a valid database on which queries against Numbers fail.
            MakeDatabase(noTable, "ALTER TABLE Numbers RENAME TO Rates");
            WriteRegistryValue("", "DatabasePath", bad);
            WriteRegistryValue("options", "DB Path", noTable);
            MakeDatabase(homeData);

            string output = Run();

            Assert.Contains("Error OleDbException", output);
            // The first error belongs to the text file, which is tried before the table-less
            // database.
            Assert.True(output.IndexOf("Error OleDbException") < output.IndexOf("Opening database '" + noTable));
            int noTableError = output.IndexOf("Error OleDbException", output.IndexOf("Opening database '" + noTable));
            // A second error must fall between opening the table-less file and opening the home
            // file, which shows the program goes on after a failure.
            Assert.InRange(noTableError, 0, output.IndexOf("Opening database '" + homeData));
            Assert.Equal(2, Rows(homeData).Count);
        }

        private string Run()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Exe + "\"");
            info.Environment["HOME"] = home;
            // MONO_IOMAP=all lets Mono match file paths without regard to case.
            info.Environment["MONO_IOMAP"] = "all";
            // A UTF-8 locale keeps the "ü" in the closing line intact.
            info.Environment["LANG"] = "C.UTF-8";
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Closing input means the final wait for a key meets end of input and the process
                // can end.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                // The process is given 60 seconds before the test fails.
                Assert.True(process.WaitForExit(60000), "the program did not end");
                Assert.Equal(0, process.ExitCode);
                Assert.EndsWith(Closing, output.TrimEnd());
                return output;
            }
        }

        /// <summary>
        /// Mono keeps HKEY_CURRENT_USER under $HOME/.mono/registry, a values.xml per key
        /// </summary>
        private void WriteRegistryValue(string subKey, string name, string value)
        {
            string key = Path.Combine(home, ".mono/registry/CurrentUser/software/welrira/callshop manager", subKey);
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n<value name=\"" + name + "\" type=\"string\">" + value + "</value>\n</values>\n");
        }

        private static void MakeDatabase(string folder, string extraSql = "")
        {
            Directory.CreateDirectory(folder);
            using (SqliteConnection connection = Open(folder))
            {
                SqliteCommand command = connection.CreateCommand();
                // The extra SQL runs after the shared schema script, once the Numbers table
                // exists.
                command.CommandText = File.ReadAllText(Path.Combine(RepoRoot, "stubs/Numbers.sql")) + extraSql;
                command.ExecuteNonQuery();
            }
        }

        private static List<string> Rows(string folder)
        {
            List<string> rows = new List<string>();
            using (SqliteConnection connection = Open(folder))
            {
                SqliteCommand command = connection.CreateCommand();
                // Ordering by number gives a fixed row order for the equality checks.
                command.CommandText = "SELECT [Number], [Name], Rate_EK, Price_EUR FROM Numbers ORDER BY [Number]";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(reader.GetString(0) + "|" + reader.GetString(1) + "|" + reader.GetDouble(2) + "|" + reader.GetDouble(3));
                    }
                }
            }
            return rows;
        }

        private static SqliteConnection Open(string folder)
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(folder, "Numbers.mdb"));
            connection.Open();
            return connection;
        }
    }
}
