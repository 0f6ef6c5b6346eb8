/*
 * Launches the built belmefen and quavara assemblies through dotnet and checks their help text and
 * flag parsing. Run is also the launcher that BackupRestoreTests uses. When a stubs folder is
 * given, Run puts it first on PATH so the programs find the scripts there.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using BelmeFen.Library.CommandLine;
using Xunit;

namespace BelmeFen.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs a built program (belmefen or quavara) and returns what it printed; it must exit 0,
        /// or fail if it must not succeed.
        /// </summary>
        public static string Run(string program, string stubs, string data, bool succeeds, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            if (stubs != null)
            {
                // The stubs folder goes first on PATH so its scripts are found before any
                // installed tools.
                startInfo.Environment["PATH"] = stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
                startInfo.Environment["SQLSERVER_DATA"] = data;
            }

            using (var process = Process.Start(startInfo))
            {
                // Reading stderr asynchronously while stdout is read to its end keeps either pipe
                // from filling and stalling the child process.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                Assert.True(process.WaitForExit(60000), program + " did not finish");
                // Passes when the exit code is 0 and success is expected, or non-zero and failure
                // is expected.
                Assert.True(process.ExitCode == 0 == succeeds, program + " exited with " + process.ExitCode + ":\n" + output);
                return output;
            }
        }

        [Theory]
        [InlineData("belmefen", "BelmeFen backup command-line")]
        [InlineData("quavara", "BelmeFen restore command-line")]
        public void HelpIsPrinted(string program, string title)
        {
            Assert.Contains(title, Run(program, null, null, true, "/?"));
        }

        [Fact]
        public void FlagsOverrideSettingsByFirstLetter()
        {
            var settings = new NameValueCollection { { "Server", "config" }, { "Database", "Orchard" }, { "user", "john" } };
            // The asserts require flags to be matched by first letter in any case, a value to keep
            // everything after its first colon ("tcp:host"), an argument without "/" to be
            // ignored, a flag without a value to give null, and settings like "user" to fill in
            // flags that are not given.
            var parameters = Helpers.GetParameters(new[] { "/s:tcp:host", "/Password:secret", "Output:x", "/Input" }, settings);

            Assert.Equal("tcp:host", parameters["S"]);
            Assert.Equal("Orchard", parameters["d"]);
            Assert.Equal("john", parameters["U"]);
            Assert.Equal("secret", parameters["P"]);
            Assert.Null(parameters["O"]);
            Assert.Null(parameters["I"]);
        }
    }
}
