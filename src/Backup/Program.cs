/*
 * Entry point of a command-line tool that dumps each table's data to text files. It prints help
 * when asked; otherwise it merges app.config settings with /Flag:Value arguments, builds a
 * connection string and hands off to Backup.BackupAllTables. The connection string only lists the
 * tables, while server, database, user and password are passed separately because each table is
 * exported by its own bcp process.
 */
using System;
using System.Configuration;
using BelmeFen.Library.CommandLine;
using BelmeFen.Library.DB;

namespace BelmeFen.Backup
{
    class Program
    {
        static void Main(string[] args)
        {
            // Only the first argument is checked, so a help flag placed after other flags is not
            // recognised and a backup runs instead.
            if (args.Length > 0 && (args[0] == "/?" || args[0] == "/help" || args[0] == "help"))
            {
                Console.WriteLine(@"
BelmeFen backup command-line
=============================

Copies database table data to local text files.
This does not backup the schema, just the data in the tables.

Disclaimer: use at your own risk.
            This was built for small and simple databases.

Usage
=====

belmefen /?
    Displays this help text.

belmefen
    Runs a backup using the parameters in the app.config file.

belmefen [flags]
    Runs a backup using the specified flags, and falling back on
    the app.config file for unspecified flags.
    Flags are specified as /Flag:Value.

Flags
=====

/Server or /S:   the address of the server to backup
                 (e.g. tcp:myazuredb.database.windows.net)

/Database or /D: the name of the database to backup (e.g. Orchard)

/User or /U:     user name to use on the database

/Password or /P: password to use on the database

/Output or /O:   output directory where the tables will be dumped
                 (e.g. C:\backup)

/Template or /T: connection string pattern, where
                 {0} will be replaced with the server name
                 {1} will be replaced with the database name
                 {2} will be replaced with the user id
                 {3} will be replaced by the password

Example
=======

belmefen /S:tcp:myazuredb.database.windows.net /D:Orchard
          /U:john /P:supercrypticpassphrase
          /O:C:\backups\myazuredb
          /T:Server={0},1433;Database={1};User ID={2};Password={3};Trusted_Connection=False;Encrypt=True;
");
                return;
            }

            // Keys are single letters, so /Server, /S and a config key such as Server all land
            // under "S"; a command-line flag overrides the config value, and a letter set in
            // neither place reads back as null.
            var parameters = Helpers.GetParameters(args, ConfigurationManager.AppSettings);
            var server = parameters["S"];
            var database = parameters["D"];
            var user = parameters["U"];
            var password = parameters["P"];
            var output = parameters["O"];
            var connectionTemplate = parameters["T"];

            if (string.IsNullOrWhiteSpace(connectionTemplate))
            {
                // This fallback uses Windows authentication and has no {2} or {3} placeholders, so
                // user and password stay out of the connection string; bcp still receives them and
                // uses -U/-P only when a user is set.
                connectionTemplate = "Data Source={0};Initial Catalog={1};Integrated Security=SSPI;";
            }

            var connectionString = Helpers.BuildConnectionString(connectionTemplate, server, database, user, password);

            BelmeFen.Library.DB.Backup.BackupAllTables(server, database, user, password, output, connectionString);
        }
    }
}
