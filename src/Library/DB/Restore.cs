/*
 * Restores table data into a SQL Server database from per-table text files. RestoreAllTables lists
 * every table in sys.Tables over connectionString and, for each one with a file at
 * Helpers.GetPath(input, table), calls RestoreTable. RestoreTable empties that table with DELETE
 * and then loads the file by running the bcp tool in "in" mode with -w, for Unicode character
 * data. A table whose file is missing is reported and left untouched. The bcp run picks trusted or
 * user-and-password login from whether user is empty, while SQL commands use connectionString
 * alone.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using BelmeFen.Library.CommandLine;

namespace BelmeFen.Library.DB
{
    public static class Restore
    {
        public static void RestoreAllTables(
            string server, 
            string database, 
            string user, 
            string password,
            string input,
            string connectionString)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                // Column 0 of sys.Tables is read as the table name, without its schema, so the bcp
                // pattern always targets dbo.
                var cmd = new SqlCommand(@"SELECT * FROM sys.Tables", conn);
                try
                {
                    conn.Open();
                    // The reader stays open through the loop, and each RestoreTable opens its own
                    // connections, so this listing connection only serves the reader.
                    SqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        var table = reader.GetString(0);
                        Console.WriteLine(table);

                        // The same path that GetWriteBcpParameters later hands to bcp decides here
                        // whether the table is emptied at all.
                        if (File.Exists(Helpers.GetPath(input, table)))
                        {
                            RestoreTable(server, database, table, user, password, input, connectionString);
                        }
                        else
                        {
                            Console.WriteLine("Table {0} restore file not found.", table);
                        }
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        public static void RestoreTable(
            string server, 
            string database, 
            string table, 
            string user, 
            string password,
            string input,
            string connectionString)
        {
            // Rows are deleted first so bcp loads into an empty table; if the load then fails,
            // RunWriteTableCommand throws, the table stays empty, and the exception leaves
            // RestoreAllTables' loop, skipping the remaining tables.
            DeleteAllRows(table, connectionString);

            // The echoed command line carries four asterisks in place of the password, so the log
            // shows the real arguments without the secret.
            Console.WriteLine(GetWriteBcpParameters(input, server, database, table, user, "****"));
            RunWriteTableCommand(server, database, table, user, password, input);
        }

        public static void DeleteAllRows(string table, string connectionString)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                try
                {
                    conn.Open();
                    // Closing brackets in the name are doubled, so a name such as a]b becomes
                    // [a]]b] and stays one quoted identifier.
                    var cmd = new SqlCommand("DELETE FROM [" + table.Replace("]", "]]") + "]", conn);
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    conn.Close();
                }
            }
        }


        public static void RunWriteTableCommand(
            string server, 
            string database,
            string table, 
            string user, 
            string password,
            string input)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "bcp",
                Arguments = GetWriteBcpParameters(input, server, database, table, user, password),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using var proc = Process.Start(startInfo);
            
            // Standard error is read alongside and standard output to the end before waiting, so
            // bcp cannot stall on a full pipe while this waits for it to exit.
            var error = proc.StandardError.ReadToEndAsync();
            Console.WriteLine(proc.StandardOutput.ReadToEnd());
            proc.WaitForExit();
            if (proc.ExitCode != 0)
            {
                // The rows are already deleted, so a failed load must not pass as a restore.
                throw new InvalidOperationException(string.Format("bcp failed to load table {0} (exit code {1}): {2}", table, proc.ExitCode, error.Result));
            }
        }

        static string GetWriteBcpParameters(string backupDirectory, string server, string database, string table, string user, string password)
        {
            const string trustedBcpPattern = "{3}.dbo.{4} in \"{5}\" -w -T -S {0}";
            const string secureBcpPattern = "{3}.dbo.{4} in \"{5}\" -w -U {1} -P {2} -S {0}";
            // A null or empty user selects -T, Windows authentication, where the pattern never
            // uses {1} or {2}; any other value sends both -U and -P.
            var pattern = string.IsNullOrEmpty(user) ? trustedBcpPattern : secureBcpPattern;
            // Example: server .\SQLExpress, database Orchard, table Users, directory C:\backup, no
            // user gives "Orchard".dbo."Users" in "C:\backup\Users.txt" -w -T -S ".\SQLExpress"; each
            // value is quoted as Backup quotes it, so a name with a space stays one argument.
            return string.Format(
                pattern,
                Backup.QuoteArgument(server),
                Backup.QuoteArgument(user),
                Backup.QuoteArgument(password),
                Backup.QuoteArgument(database),
                Backup.QuoteArgument(table),
                Helpers.GetPath(backupDirectory, table));
        }
    }
}
