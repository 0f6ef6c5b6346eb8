/*
 * Starts a python3 script from the stubs folder as a SQL Server, reads its port and seeds an
 * Orchard database with two tables. The tests then run belmefen and quavara through
 * ProgramTests.Run and check the written files and the table contents. Each test gets its own
 * temporary data folder in the constructor, and Dispose kills the server and deletes that folder.
 * Query and Backup both build their connection details from Template and the parsed port, so the
 * server must be up before either is called.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace BelmeFen.Tests
{
    /// <summary>
    /// Runs belmefen and quavara against the SQL Server and bcp stand-ins in stubs/, on a
    /// temporary data folder.
    /// </summary>
    public class BackupRestoreTests : IDisposable
    {
        const string Template = "Server={0};Database={1};User ID={2};Password={3};";

        /// <summary>
        /// Climbs five folders up from the test build output to reach the stubs folder.
        /// </summary>
        readonly string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        readonly string data = Directory.CreateTempSubdirectory().FullName;
        readonly string output;
        readonly string server;
        readonly Process sqlServer;

        public BackupRestoreTests()
        {
            // The output folder name contains a space, so every backup and restore here runs on a
            // path with a space in it.
            output = Path.Combine(data, "back up");
            Directory.CreateDirectory(output);
            // Creates an empty Orchard.db in the data folder that the server is given through
            // SQLSERVER_DATA.
            File.Create(Path.Combine(data, "Orchard.db")).Dispose();

            var startInfo = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
            startInfo.ArgumentList.Add(Path.Combine(stubs, "sqlserver"));
            startInfo.ArgumentList.Add("0");
            startInfo.Environment["SQLSERVER_DATA"] = data;
            sqlServer = Process.Start(startInfo);
            // ReadLine blocks until the server prints its first line; the digits between a comma
            // and a space become the port, so a line containing ",51234 " gives "localhost,51234".
            server = "localhost," + Regex.Match(sqlServer.StandardOutput.ReadLine(), @",(\d+) ").Groups[1].Value;

            Query("CREATE TABLE Fruit (Id INTEGER, Name TEXT, Price REAL)");
            Query("INSERT INTO Fruit VALUES (1, 'apple', 2.5), (2, NULL, 3.25)");
            Query("CREATE TABLE [Media Part] (Path TEXT)");
            Query("INSERT INTO [Media Part] VALUES ('a/b.png')");
        }

        public void Dispose()
        {
            sqlServer.Kill();
            sqlServer.WaitForExit();
            Directory.Delete(data, true);
        }

        string Query(string sql)
        {
            // Connects with an empty user and password.
            var connectionString = string.Format(Template, server, "Orchard", "", "");
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                // Fields are joined with "|" and rows with ";", and a NULL field prints as empty,
                // so the seeded Fruit table reads "1|apple|2.5;2||3.25"; statements that return no
                // rows give "".
                var reader = new SqlCommand(sql, connection).ExecuteReader();
                var rows = new List<string>();
                while (reader.Read())
                {
                    var fields = new object[reader.FieldCount];
                    reader.GetValues(fields);
                    rows.Add(string.Join("|", fields));
                }

                return string.Join(";", rows);
            }
        }

        // An empty /U: makes belmefen hand bcp the trusted -T login.
        string Backup(string folder = null, bool succeeds = true)
        {
            // A null folder falls back to the shared output folder.
            return ProgramTests.Run("belmefen", stubs, data, succeeds, "/S:" + server, "/D:Orchard", "/U:", "/O:" + (folder ?? output), "/T:" + Template);
        }

        [Fact]
        public void BackupWritesEachTableToItsFile()
        {
            var printed = Backup();

            Assert.Contains("Fruit", printed);
            Assert.Contains("Media Part", printed);
            // Each file must hold UTF-16 little-endian text with tab-separated fields and CRLF row
            // ends, and the NULL Name must appear as an empty field.
            Assert.Equal(Encoding.Unicode.GetBytes("1\tapple\t2.5\r\n2\t\t3.25\r\n"), File.ReadAllBytes(Path.Combine(output, "Fruit.txt")));
            Assert.Equal(Encoding.Unicode.GetBytes("a/b.png\r\n"), File.ReadAllBytes(Path.Combine(output, "Media Part.txt")));
        }

        [Fact]
        public void RestoreReplacesTheRowsOfTablesThatHaveAFile()
        {
            // After the backup, all three tables are changed so the restore has something to undo,
            // and Tree gets no file.
            Backup();
            Query("UPDATE Fruit SET Name = 'pear'");
            Query("DELETE FROM [Media Part]");
            Query("CREATE TABLE Tree (Name TEXT)");
            Query("INSERT INTO Tree VALUES ('oak')");

            var printed = ProgramTests.Run("quavara", stubs, data, true, "/S:" + server, "/D:Orchard", "/U:sa", "/P:secret", "/I:" + output, "/T:" + Template);

            Assert.Equal("1|apple|2.5;2||3.25", Query("SELECT * FROM Fruit"));
            Assert.Equal("a/b.png", Query("SELECT * FROM [Media Part]"));
            Assert.Equal("oak", Query("SELECT * FROM Tree"));
            Assert.Contains("Table Tree restore file not found.", printed);
            // The password must appear only masked in the printed bcp command.
            Assert.Contains("-P \"****\"", printed);
            Assert.DoesNotContain("secret", printed);
        }

        [Fact]
        public void BcpFailuresAreReported()
        {
            // Backing up into a folder that does not exist must make belmefen exit non-zero and
            // name the table.
            Assert.Contains("bcp failed to copy table Fruit", Backup(Path.Combine(data, "missing"), false));

            Backup();
            // Replaces Fruit.txt with a single-field row that does not fit the three Fruit
            // columns.
            File.WriteAllBytes(Path.Combine(output, "Fruit.txt"), Encoding.Unicode.GetBytes("pear\r\n"));
            var printed = ProgramTests.Run("quavara", stubs, data, false, "/S:" + server, "/D:Orchard", "/U:", "/I:" + output, "/T:" + Template);

            Assert.Contains("bcp failed to load table Fruit", printed);
        }
    }
}
