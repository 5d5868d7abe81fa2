using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FullDicomConverter.Tests
{
    /// <summary>Starts the app on the device, as the README does, in a home folder of its own.</summary>
    public sealed class Phone : IDisposable
    {
        public readonly string Home = Directory.CreateTempSubdirectory().FullName;

        /// <summary>Runs the commands in one start of the app and returns the screens: the first one, then one after each command.</summary>
        public string[] Run(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Launcher.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // The device's storage and Pictures folder sit under the user profile, which .NET
            // takes from HOME on Unix.
            start.Environment["HOME"] = Home;
            // Without it, .NET would place its data folders at XDG_DATA_HOME rather than under the
            // temporary home.
            start.Environment.Remove("XDG_DATA_HOME");
            using (var process = Process.Start(start))
            {
                // The appended "quit" ends the app after the last command, so ReadToEnd returns.
                process.StandardInput.Write(string.Join("\n", commands.Append("quit")) + "\n");
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Each chunk after a "> " prompt begins with the rest of the prompt line, which is
                // dropped. The leading "\n" gives the first screen an empty line to drop.
                return ("\n" + output).Split("\n> ").Select(s => s.Substring(s.IndexOf('\n') + 1).TrimEnd('\n') + "\n").ToArray();
            }
        }

        public void Dispose()
        {
            Directory.Delete(Home, true);
        }
    }
}
