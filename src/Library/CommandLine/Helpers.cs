/*
 * Helpers that merge config and flag values under single-letter keys, fill a connection-string
 * template and build per-table output paths.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace BelmeFen.Library.CommandLine
{
    public static class Helpers
    {
        public static string BuildConnectionString(string connectionTemplate, string server, string database, string user, string password)
        {
            return string.Format(connectionTemplate, server, database, user, password);
        }

        public static NameValueCollection GetParameters(string[] args, NameValueCollection appSettings)
        {
            var parameters = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

            foreach (var key in appSettings.AllKeys)
            {
                // Only the key's first character is kept, e.g. Server becomes S; config keys
                // sharing a first letter overwrite each other.
                parameters[key[0].ToString()] = appSettings[key];
            }

            foreach (var arg in args)
            {
                if (arg[0] != '/')
                {
                    continue;
                }

                var separatorIndex = arg.IndexOf(':');

                if (separatorIndex == -1)
                {
                    continue;
                }

                var key = arg.Substring(0, separatorIndex);
                // Splitting at the first colon keeps later colons, so /S:tcp:myserver yields
                // tcp:myserver.
                var value = arg.Substring(separatorIndex + 1);

                // Only the letter after the slash counts, so /Sxyz:v also sets S.
                parameters[key[1].ToString()] = value;
            }

            return parameters;
        }

        public static string GetPath(string directory, string table)
        {
            // For example, C:\backup with table Orchard_Media gives C:\backup\Orchard_Media.txt.
            return Path.Combine(directory, table + ".txt");
        }
    }
}
