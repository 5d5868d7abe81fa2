/*
 * Starts stubs/servers.sh as a PACS and a RIS on two free loopback ports, each with its own
 * temporary data folder. The constructor blocks until both ports accept connections. Tests feed
 * Settings into Phone.Run to point the app at these servers, and can store patients into the PACS
 * with dcmtk tools. Dispose stops the script's whole process tree and deletes the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FullDicomConverter.Tests
{
    /// <summary>The PACS and the RIS of stubs/servers.sh, on free loopback ports, with a data folder of their own.</summary>
    public sealed class Servers : IDisposable
    {
        public readonly string Data = Directory.CreateTempSubdirectory().FullName;
        public readonly int PacsPort = FreePort();
        public readonly int RisPort = FreePort();
        private readonly Process _process;

        public Servers()
        {
            var root = AppContext.BaseDirectory;
            // The loop walks up from the test output folder until an ancestor holds
            // stubs/servers.sh.
            while (!File.Exists(Path.Combine(root, "stubs", "servers.sh")))
            {
                // Trimming the trailing slash makes GetDirectoryName return the parent rather than
                // the same folder without its slash.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            _process = Process.Start(new ProcessStartInfo("bash", new[] { Path.Combine(root, "stubs", "servers.sh"), Data, PacsPort.ToString(), RisPort.ToString() })
            {
                RedirectStandardOutput = true
            });
            foreach (var port in new[] { PacsPort, RisPort })
            {
                // Each port is polled up to 100 times, 100 ms apart, which is about 10 seconds
                // before the constructor throws.
                for (var tries = 0; !Listens(port); tries++)
                {
                    Assert(tries < 100, "the servers did not start");
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>The commands that point the app's settings at these servers.</summary>
        public string[] Settings
        {
            get
            {
                // Each of the four entries yields address, port and AE title prefs, giving 14
                // commands in all. Both PACS entries use PacsPort and both RIS entries use
                // RisPort, so the AE title alone tells PACS1 from PACS2.
                return new[] { "menu action_settings" }
                    .Concat(new[] { "pacs1 PACS1", "pacs2 PACS2", "ris1 RIS1", "ris2 RIS2" }.SelectMany(s => new[]
                    {
                        "pref " + s.Split(' ')[0] + "_address 127.0.0.1",
                        "pref " + s.Split(' ')[0] + "_port " + (s.StartsWith("pacs") ? PacsPort : RisPort),
                        "pref " + s.Split(' ')[0] + "_aet " + s.Split(' ')[1]
                    }))
                    .Append("back")
                    .ToArray();
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, and the listener is stopped before the
            // number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Stores a study for each patient ("NAME ID SEX BIRTHDATE") with dcmtk's storescu.</summary>
        public void Store(string aet, params string[] patients)
        {
            for (var i = 0; i < patients.Length; i++)
            {
                // The appended space makes a missing birth date an empty fields[3]; for example,
                // "DOE^JANE P002 F" gives DOE^JANE, P002, F and an empty field.
                var fields = (patients[i] + " ").Split(' ');
                // The index is appended as digits by string concatenation, so hash 123 with i = 1
                // gives 2.25.1231. The series UID adds .1 to it, and the instance UID adds .1.1.
                var uid = "2.25." + (uint)Guid.NewGuid().GetHashCode() + i;
                var dump = Path.Combine(Data, i + ".dump");
                File.WriteAllText(dump, "(0008,0016) UI =SecondaryCaptureImageStorage\n(0008,0018) UI [" + uid + ".1.1]\n(0008,0060) CS [OT]\n"
                    + "(0010,0010) PN [" + fields[0] + "]\n(0010,0020) LO [" + fields[1] + "]\n(0010,0030) DA [" + fields[3] + "]\n"
                    + "(0010,0040) CS [" + fields[2] + "]\n(0020,000d) UI [" + uid + "]\n(0020,000e) UI [" + uid + ".1]\n");
                // dump2dcm turns the text dump into a DICOM file, and storescu sends it with the
                // called AE title aet to the one PACS port.
                Execute("dump2dcm", "-q", "+te", dump, dump + ".dcm");
                Execute("storescu", "-aec", aet, "127.0.0.1", PacsPort.ToString(), dump + ".dcm");
            }
        }

        public void Dispose()
        {
            // Kill(true) also ends the child processes that the bash script started.
            _process.Kill(true);
            _process.WaitForExit();
            Directory.Delete(Data, true);
        }

        /// <summary>
        /// A connection that succeeds gives true, and a refused one gives false through the
        /// SocketException.
        /// </summary>
        private static bool Listens(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void Execute(string program, params string[] arguments)
        {
            using (var process = Process.Start(program, arguments))
            {
                process.WaitForExit();
                Assert(process.ExitCode == 0, program + " failed");
            }
        }

        /// <summary>
        /// Throws InvalidOperationException; it is a local helper, not xUnit's Assert.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
