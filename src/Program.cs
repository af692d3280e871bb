/*
 * Adds two fixed rows to the Numbers table of each Numbers.mdb Access file it locates. FindFiles
 * gathers candidate folders from a fixed path, from registry values and from a scan of each fixed
 * drive, and keeps only folders that contain the file. For each folder, ProcessFiles opens a
 * connection and transaction through OpenDatabase, which stores the connection in the shared
 * static field, then runs InsertKosovo in that transaction and finally calls CloseDb. A row is
 * inserted only when no row with the same number exists, so running the program again leaves
 * existing rows as they are.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using Microsoft.Win32;

namespace InsertKosovo00383
{
    static class Program
    {
        /// <summary>
        /// Connection for the folder currently being processed; each OpenDatabase call replaces it,
        /// and CloseDb closes whichever one it holds.
        /// </summary>
        static OleDbConnection condb;

         
         /// <summary>
        /// Build a connection string
        /// </summary>
        /// <param name="Path"></param>
        /// <returns></returns>
        private static string BuildConnectionString(string Path)
        {
            OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
            // Path is a folder, not a file, so for example "D:\App\Data" becomes the data source
            // "D:\App\Data\Numbers.mdb".
            builder.DataSource = System.IO.Path.Combine(Path, "Numbers.mdb");
            builder.Provider = "Microsoft.Jet.OLEDB.4.0";
            // Extra provider property, written into the connection string so the provider can open
            // the password-protected file.
            builder.Add("Jet OLEDB:Database Password", "<database-password>");
            return builder.ToString();
        }

        /// <summary>
        /// Open the database and return a transaction
        /// </summary>
        /// <param name="ConnectionString"></param>
        /// <returns></returns>
        private static OleDbTransaction OpenDatabase(string ConnectionString)
        {
            // Assigned before the try, so CloseDb can still close the connection when Open
            // succeeds but BeginTransaction throws.
            condb = new OleDbConnection(ConnectionString);
            OleDbTransaction trans = null;

            try
            {
                Console.WriteLine("Opening database '" + condb.DataSource + "'");
                
                condb.Open();

                trans = condb.BeginTransaction(IsolationLevel.ReadUncommitted);
            }
            catch (InvalidOperationException err)
            {
                Console.WriteLine("Error InvalidOperationException:\r\n" + err.ToString());
                // A null return tells ProcessFiles to skip the inserts for this folder; it still
                // calls CloseDb afterwards.
                return null;
            }
            catch (OleDbException err)
            {
                Console.WriteLine("Error OleDbException:\r\n" + err.ToString());
                return null;
            }

            return trans;
        }

        private static void CloseDb()
        {
            if (condb != null && condb.State == ConnectionState.Open)
            {
                condb.Close();
            }
        }

        private static void DoInsert(OleDbTransaction trans, string number, string name, double rateEk, double priceEur)
        {
            OleDbCommand cmd = trans.Connection.CreateCommand();
            // The connection has a pending transaction, so OLE DB commands must be enlisted in it;
            // otherwise execution throws InvalidOperationException, which InsertKosovo catches.
            cmd.Transaction = trans;

            // OLE DB binds "?" placeholders by position, so the parameter name passed to
            // AddWithValue has no effect.
            cmd.CommandText = "SELECT COUNT(*) FROM Numbers WHERE [Number]=?";
            cmd.Parameters.AddWithValue("?", number);
            int count = (int)cmd.ExecuteScalar();
            // Only a count of zero inserts. With a count of 1, the row is skipped and the message
            // reports "1 times".
            if( count == 0 )
            {
                // A fresh command starts with an empty parameter collection, so the four values
                // bind in column order without the number added for the SELECT.
                cmd = trans.Connection.CreateCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "INSERT INTO Numbers ([Number], [Name], Rate_EK, Price_EUR) VALUES (?, ?, ?, ?);";
                cmd.Parameters.AddWithValue("?", number);
                cmd.Parameters.AddWithValue("?", name);
                cmd.Parameters.AddWithValue("?", rateEk);
                cmd.Parameters.AddWithValue("?", priceEur);
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
            else
            {
                Console.WriteLine("  '" + number + "' already existent in file " + count + " times");
            }
        }

        private static bool InsertKosovo(OleDbTransaction trans)
        {
            try
            {
                // Both rows share one transaction, so if the second insert fails, the rollback
                // also removes the first.
                DoInsert(trans, "00383", "Kosovo", 0.149, 0.26);
                DoInsert(trans, "003834", "Kosovo", 0.459, 0.54);

                trans.Commit();
            }
            catch (InvalidOperationException err)
            {
                Console.WriteLine("Error InvalidOperationException:\r\n" + err.ToString());
                // Rollback gets its own try because it can throw when the transaction is no longer
                // usable; that error is only logged and the method still returns false.
                try
                {
                    trans.Rollback();
                }
                catch (InvalidOperationException err2)
                {
                    Console.WriteLine("Error InvalidOperationException:\r\n" + err2.ToString());
                }
                return false;
            }
            catch (OleDbException err)
            {
                Console.WriteLine("Error OleDbException:\r\n" + err.ToString());
                try
                {
                    trans.Rollback();
                }
                catch (InvalidOperationException err2)
                {
                    Console.WriteLine("Error InvalidOperationException:\r\n" + err2.ToString());
                }
                return false;
            }

            return true;
        }

        private static void ProcessFiles(String[] FileNames)
        {
            foreach (String FileName in FileNames)
            {
                OleDbTransaction trans = OpenDatabase(BuildConnectionString(FileName));

                if (trans != null)
                {
                    InsertKosovo(trans);
                }
                // Runs even when OpenDatabase returned null; CloseDb checks the state itself, so
                // the next folder starts with a closed connection.
                CloseDb();

                Console.WriteLine();
            }
        }

        /// <summary>
        /// Adds the named string value of the subkey to the list if it is present and not already
        /// listed, then returns the opened subkey, or rootKey when the subkey does not exist.
        /// </summary>
        private static RegistryKey FindInRegistry(RegistryKey rootKey, string Path, string Name, List<string> list)
        {
            RegistryKey key = rootKey.OpenSubKey(Path);
            if (key != null)
            {
                string possiblePath = (string)key.GetValue(Name);
                if (possiblePath != null)
                {
                    if (!list.Contains(possiblePath))
                    {
                        list.Add(possiblePath);
                    }
                }
                return key;
            }
            // Because rootKey comes back when the subkey is missing, a chained outer call then
            // looks for "Options" directly under rootKey.
            return rootKey;
        }

        /// <summary>
        /// Findet anhand des Registry Keys den Pfad zu den Dateien
        /// </summary>
        /// <returns></returns>
        private static String[] FindFiles()
        {
            List<string> paths = new List<String>();

            // Fixed default folder; like the registry values, it is kept only if the check below
            // finds the file there.
            paths.Add(@"C:\Callshop Manager 2016.470\Data");

            // The inner call reads DatabasePath from the product key. The outer call opens
            // "Options" under the key it returns and reads "DB Path". The same pair is tried under
            // both hives and both registry views.
            FindInRegistry(FindInRegistry(Registry.LocalMachine, @"Software\WelriRa\Callshop Manager", "DatabasePath", paths),
                "Options", "DB Path", paths);
            FindInRegistry(FindInRegistry(Registry.LocalMachine, @"Software\Wow6432Node\WelriRa\Callshop Manager", "DatabasePath", paths),
                "Options", "DB Path", paths);
            FindInRegistry(FindInRegistry(Registry.CurrentUser, @"Software\WelriRa\Callshop Manager", "DatabasePath", paths),
                "Options", "DB Path", paths);
            FindInRegistry(FindInRegistry(Registry.CurrentUser, @"Software\Wow6432Node\WelriRa\Callshop Manager", "DatabasePath", paths),
                "Options", "DB Path", paths);

            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                // nur auf der lokalen Festplatte suchen
                if (di.DriveType == DriveType.Fixed)
                {
                    FindOnDrive(di.RootDirectory, paths);
                }
            }

            List<string> foundPaths = new List<string>();
            foreach (string path in paths)
            {
                // Registry values and the fixed path are not checked when added, so they are
                // filtered here. Entries from FindOnDrive have already passed this check.
                if (File.Exists(Path.Combine(path, "Numbers.mdb")))
                {
                    foundPaths.Add(path);
                }
            }

            return foundPaths.ToArray();
        }

        /// <summary>
        /// Find on drive
        /// </summary>
        /// <param name="rootDirectory">Start crawling in this directory</param>
        /// <param name="foundPaths">Add to this list</param>
        private static void FindOnDrive(DirectoryInfo rootDirectory, List<string> foundPaths)
        {
            // Any exception not caught by an inner try, such as one from GetFolderPath or
            // GetParent, abandons the remaining candidates for this drive only.
            try
            {
                List<String> possibleRootDirectories = new List<string>();

                string d = rootDirectory.ToString();
                // Each probe has its own try, so one unreadable or missing folder does not stop
                // the other probes.
                try
                {
                    possibleRootDirectories.AddRange(Directory.GetDirectories(d, "Callshop*"));
                }
                catch { }

                d = Path.Combine(rootDirectory.ToString(), "Programme");
                try
                {
                    if (Directory.Exists(d))
                    {
                        possibleRootDirectories.AddRange(Directory.GetDirectories(d, "Callshop*"));
                    }
                }
                catch { }
                d = Path.Combine(rootDirectory.ToString(), "Program Files");
                try
                {
                    if (Directory.Exists(d))
                    {
                        possibleRootDirectories.AddRange(Directory.GetDirectories(d, "Callshop*"));
                    }
                }
                catch { }
                d = Path.Combine(rootDirectory.ToString(), "Program Files (x86)");
                try
                {
                    if (Directory.Exists(d))
                    {
                        possibleRootDirectories.AddRange(Directory.GetDirectories(d, "Callshop*"));
                    }
                }
                catch { }

                // These special-folder candidates do not depend on rootDirectory, so they are the
                // same for every drive; the Contains check below keeps them from being listed
                // twice.
                d = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                possibleRootDirectories.Add(Path.Combine(d, "WelriRa\\Callshop Manager"));

                d = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                possibleRootDirectories.Add(Path.Combine(d, "WelriRa\\Callshop Manager"));

                d = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                possibleRootDirectories.Add(Path.Combine(d, "Callshop Manager"));

                d = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // Two levels above the Personal folder. For example, C:\Users\X\Documents gives
                // C:\Users, under which the shared document folders are tried.
                d = Directory.GetParent(d).Parent.FullName;
                possibleRootDirectories.Add(Path.Combine(d, @"Public\Documents\Callshop Manager"));
                possibleRootDirectories.Add(Path.Combine(d, @"All Users\Documents\Callshop Manager"));
                possibleRootDirectories.Add(Path.Combine(d, @"All Users\My Documents\Callshop Manager"));
                possibleRootDirectories.Add(Path.Combine(d, @"All Users\Dokumente\Callshop Manager"));
                possibleRootDirectories.Add(Path.Combine(d, @"All Users\Meine Dokumente\Callshop Manager"));

                foreach (String possibleRootDirectory in possibleRootDirectories)
                {
                    // Only the candidate's "Data" subfolder is checked, and it is listed only if
                    // it holds the database file.
                    string p = Path.Combine(possibleRootDirectory, "Data");
                    if (File.Exists(Path.Combine(p, "Numbers.mdb")))
                    {
                        if (!foundPaths.Contains(p))
                        {
                            foundPaths.Add(p);
                        }
                    }
                }
            }
            catch
            {
                // Exception ignorieren
            }
        }

        private static void Main(string[] args)
        {
            ProcessFiles(FindFiles());
            Console.WriteLine("Fertig. Bitte beliebige Taste drücken...");
            // Waits for a key so the console output stays visible before the program exits.
            Console.ReadKey();
        }
    }
}
