/*
 * Command-line entry point for the restore. A first argument of /?, /help or help prints usage and
 * exits. Otherwise flags are merged with app.config settings through Helpers.GetParameters, a
 * connection string is built from a template, and everything is handed to
 * Restore.RestoreAllTables.
 */
using System;
using BelmeFen.Library.CommandLine;
using BelmeFen.Library.DB;
using System.Configuration;

namespace BelmeFen.Restore
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Only the first argument is checked, so a help word in any later position falls
                // through to a normal run.
                if (args[0] == "/?" || args[0] == "/help" || args[0] == "help")
                {
                    Console.WriteLine(@"
BelmeFen restore command-line
==============================

Restores database table data from local text files.
This does not restore the schema, just the data in the tables.

Disclaimer: use at your own risk.
            This was built for small and simple databases.

Usage
=====

quavara /?
    Displays this help text.

quavara
    Runs a restore using the parameters in the app.config file.

quavara [flags]
    Runs a restore using the specified flags, and falling back on
    the app.config file for unspecified flags.
    Flags are specified as /Flag:Value.

Flags
=====

/Server or /S:   the address of the server to restore (e.g. .\SQLExpress)

/Database or /D: the name of the database to restore (e.g. Orchard)

/User or /U:     user name to use on the database

/Password or /P: password to use on the database

/Input or /I:    input directory that the tables will be restored from
                 (e.g. C:\backup)

/Template or /T: connection string pattern, where
                 {0} will be replaced with the server name
                 {1} will be replaced with the database name
                 {2} will be replaced with the user id
                 {3} will be replaced by the password

Examples
========

quavara /S:.\SQLExpress /D:Orchard 
           /U:john /P:supercrypticpassphrase
           /I:C:\backups\myazuredb
           /T:Data Source={0};Initial Catalog={1};Integrated Security=SSPI;
");
                    return;
                }
            }

            var parameters = Helpers.GetParameters(args, ConfigurationManager.AppSettings);
            var server = parameters["S"];
            var database = parameters["D"];
            var user = parameters["U"];
            var password = parameters["P"];
            var input = parameters["I"];

            var connectionTemplate = parameters["T"];
            // The default template uses only {0} and {1}, so SQL commands run with Windows
            // authentication, yet bcp still logs in with user and password whenever user is
            // non-empty.
            if (string.IsNullOrWhiteSpace(connectionTemplate))
            {
                connectionTemplate = "Data Source={0};Initial Catalog={1};Integrated Security=SSPI;";
            }

            var connectionString = Helpers.BuildConnectionString(connectionTemplate, server, database, user, password);

            // The full name is needed because, inside namespace BelmeFen.Restore, a bare Restore
            // would resolve to that namespace.
            BelmeFen.Library.DB.Restore.RestoreAllTables(server, database, user, password, input, connectionString);
        }
    }
}
