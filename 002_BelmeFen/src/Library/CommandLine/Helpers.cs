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
            var requestParameters = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

            // build a complete set of key/values based on the app.config defaults.
            foreach (string key in appSettings.AllKeys)
            {
                // Only the first letter of each config key is kept, so "Server" and "S" both
                // become "S". The collection ignores case.
                requestParameters[key[0].ToString()] = appSettings[key];
            }

            // Now for every arg that is specified on the command line,
            // replace it in the client settings.
            foreach (var arg in args)
            {
                if (arg[0] == '/')
                {
                    var index = arg.IndexOf(':');

                    if (index != -1 || index + 1 >= arg.Length)
                    {
                        var key = arg.Substring(0, index);
                        var value = arg.Substring(index + 1);
                        // The key still starts with '/', so key[1] is the first letter of the flag
                        // name; "/Server:x" and "/S:x" both set "S". The value is everything after
                        // the first colon, so "/I:C:\backups" gives "C:\backups".
                        requestParameters[key[1].ToString()] = value;
                    }
                }
            }

            return requestParameters;
        }

        public static string GetPath(string directory, string table)
        {
            // Each table's data file is named after the table plus ".txt" inside the given
            // directory.
            return Path.Combine(directory, table + ".txt");
        }
    }
}
