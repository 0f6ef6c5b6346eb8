using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System;
using BelmeFen.Library.CommandLine;

namespace BelmeFen.Library.DB
{
    /// <summary>
    /// Copies table data only, one bcp run per table, one after another.
    /// </summary>
    public static class Backup
    {
        /// <summary>
        /// Backs up all the tables into a local backup .txt file (one per table)
        ///
        /// Example:
        /// 
        /// BackupAllTables(
        ///   "tcp:server.database.windows.net",
        ///   "Orchard",
        ///   "john",
        ///   "password",
        ///   @"C:\backups\server",
        ///   @"Server={0},1433;Database={1};User ID={2};Password={3};Trusted_Connection=False;Encrypt=True;");
        ///
        /// will dump the tables into files like 
        /// @"C:\backups\server\Orchard_Media_MediaPart.txt".
        /// </summary>
        /// <param name="server">the server, for example "tcp:server.database.windows.net"</param>
        /// <param name="database">the database, for example "Orchard"</param>
        /// <param name="user">the user name used to log in</param>
        /// <param name="password">the password used to log in</param>
        /// <param name="output">the local output path, for example @"C:\backups\server"</param>
        /// <param name="remoteConnectionString">the connection string used to list the tables</param>
        public static void BackupAllTables(
            string server,
            string database,
            string user,
            string password,
            string output,
            string remoteConnectionString)
        {
            using (var remoteConnection = new SqlConnection(remoteConnectionString))
            {
                // The first column of sys.tables is the table name, which GetString(0) reads.
                var tablesCommand = new SqlCommand("SELECT * FROM sys.Tables", remoteConnection);

                try
                {
                    remoteConnection.Open();
                    var result = tablesCommand.ExecuteReader();

                    while (result.Read())
                    {
                        // Only the bare name is read here; the schema is fixed to dbo in the bcp
                        // arguments.
                        var table = result.GetString(0);

                        Console.WriteLine(table);

                        // Runs while the reader is still open, so each bcp export finishes before
                        // the next name is read.
                        BackupTable(server, database, table, user, password, output);
                    }
                }
                finally
                {
                    remoteConnection.Close();
                }
            }
        }

        /// <summary>
        /// Backs up one single table to a local .txt file.
        /// 
        /// Example:
        /// 
        /// BackupTable(
        ///   "server.database.windows.net",
        ///   "Orchard",
        ///   "Orchard_Media_MediaPart",
        ///   "john",
        ///   "password",
        ///   @"C:\backups\server")
        ///
        /// will dump the table into a file like 
        /// @"C:\backups\server\Orchard_Media_MediaPart.txt".
        /// </summary>
        /// <param name="server">the server, for example "tcp:server.database.windows.net"</param>
        /// <param name="database">the database, for example "Orchard"</param>
        /// <param name="table">the table to backup, for example "Orchard_Media_MediaPart"</param>
        /// <param name="user">the user name used to log in</param>
        /// <param name="password">the password used to log in</param>
        /// <param name="output">the local output path, for example @"C:\backups\server"</param>
        public static void BackupTable(
            string server,
            string database,
            string table,
            string user,
            string password,
            string output)
        {
            var processInfo = new ProcessStartInfo();

            processInfo.FileName = "bcp";
            processInfo.Arguments = GetReadBcpParameters(output, server, database, table, user, password);
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = false;
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;

            using var bcp = Process.Start(processInfo);

            // Standard error is read alongside and standard output to the end before waiting, so
            // a full pipe cannot block bcp while this process waits on it.
            var error = bcp.StandardError.ReadToEndAsync();
            Console.WriteLine(bcp.StandardOutput.ReadToEnd());
            bcp.WaitForExit();
            if (bcp.ExitCode != 0)
            {
                throw new InvalidOperationException(string.Format("bcp failed to copy table {0} (exit code {1}): {2}", table, bcp.ExitCode, error.Result));
            }
        }

        // -w uses the Unicode character data type as the data format and is exported as UTF-16 little endian without BOM.
        // -U specifies a login ID
        // -P specifies a password.
        // -S specifies the instance
        private static string GetReadBcpParameters(
            string backupDirectory,
            string server,
            string database,
            string table,
            string user,
            string password)
        {
            // Placeholders follow the QuoteArgument order in the Format call: {0} server, {1}
            // user, {2} password, {3} database, {4} table, {5} output file.
            var secureBcpTemplate = "{3}.dbo.{4} out {5} -w -U {1} -P {2} -S {0}";
            var trustedBcpTemplate = "{3}.dbo.{4} out {5} -w -T -S {0}";

            // A null or empty user switches bcp to -T, a trusted connection, and the password is
            // not passed.
            var bcpTemplate = string.IsNullOrEmpty(user) ? trustedBcpTemplate : secureBcpTemplate;
            return string.Format(
                bcpTemplate,
                QuoteArgument(server),
                QuoteArgument(user),
                QuoteArgument(password),
                QuoteArgument(database),
                QuoteArgument(table),
                QuoteArgument(Helpers.GetPath(backupDirectory, table)));
        }

        /// <summary>
        /// Wraps a value in double quotes so the Windows command-line parser reads it back as one
        /// argument, unchanged.
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // An empty or null value still takes up its argument position as "".
                return "\"\"";
            }

            var builder = new StringBuilder("\"");
            var backslashes = 0;

            foreach (var character in value)
            {
                // Backslashes are counted, not written yet, because how many to emit depends on
                // whether a quote follows.
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (character == '"')
                {
                    // Before a quote, each backslash is doubled and one more escapes the quote
                    // itself: a\"b becomes a\\\"b inside the quotes.
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are literal and are kept as they are.
                    builder.Append('\\', backslashes);
                }

                builder.Append(character);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so the closing quote is not escaped: C:\dir\
            // becomes "C:\dir\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');

            return builder.ToString();
        }
    }
}
