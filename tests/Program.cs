/*
 * Runs the built service as its own Mono process, each time in a fresh folder with the hub URL in
 * its config replaced, and checks it from outside: relaying between two hub clients, stopping on
 * Ctrl+C with exit code 0, failing to start on a bad HubUrl, and running the install and uninstall
 * actions. Every child is given ServerTests.LogType as its event log location, so what it logged
 * can be read back here through ServerTests.Log once it has exited. The assembly attribute turns
 * off test parallelization, so across this class and ServerTests only one test runs at a time.
 */
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Topshelf;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SchemaplicSrvSr.Tests
{
    public class ProgramTests
    {
        // Starts the exe alone in a new folder, under a terminal and with no shell between, so that Ctrl+C reaches it as it reaches a user's.
        private static Process StartExe(string hubUrl, string command = "")
        {
            // A GUID-named folder per start gives each exe its own copy and its own
            // SchemaplicSrvSr.exe.config beside it, which is the file the runtime reads for that
            // exe.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            string exe = typeof(SignalRService).Assembly.Location;
            File.Copy(exe, Path.Combine(folder, "SchemaplicSrvSr.exe"));
            File.WriteAllText(Path.Combine(folder, "SchemaplicSrvSr.exe.config"), File.ReadAllText(exe + ".config").Replace("http://localhost:8080", hubUrl));
            // script -q -e -c runs the command under a pseudo-terminal, writes its transcript to
            // /dev/null and returns the command's exit code; exec replaces the shell with mono, so
            // the exit code and a Ctrl+C belong to the service itself.
            var info = new ProcessStartInfo("script", "-qec \"exec mono SchemaplicSrvSr.exe " + command + "\" /dev/null")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The child writes to the same event log location as this process, so ServerTests.Log
            // sees its entries.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = ServerTests.LogType;
            info.EnvironmentVariables["TERM"] = "xterm";
            return Process.Start(info);
        }

        /// <summary>
        /// Reads all output before waiting, so that a full output pipe cannot stall the exe and
        /// block WaitForExit.
        /// </summary>
        private static string RunExe(string hubUrl, string command, TopshelfExitCode exitCode)
        {
            using (Process exe = StartExe(hubUrl, command))
            {
                string output = exe.StandardOutput.ReadToEnd();
                exe.WaitForExit();
                Assert.Equal((int)exitCode, exe.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// A refused connection raises SocketException, so this is true only once something accepts
        /// TCP connections on the port.
        /// </summary>
        private static bool Listening(int port)
        {
            try
            {
                new TcpClient("localhost", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Each call opens a connection of its own to port 8081 and queues every message it
        /// receives, prefixed with "browser " or "schemaplic " to show which client method
        /// delivered it.
        /// </summary>
        private static async Task<IHubProxy> Connect(BlockingCollection<string> received)
        {
            var connection = new HubConnection("http://localhost:8081");
            IHubProxy hub = connection.CreateHubProxy("SchemaplicHub");
            hub.On<string>("receivedFromBrowser", m => received.Add("browser " + m));
            hub.On<string>("receivedFromSchemaplic", m => received.Add("schemaplic " + m));
            await connection.Start();
            return hub;
        }

        [Fact]
        public async Task StartsAloneRelaysToTheOthersAndStopsOnCtrlC()
        {
            using (Process exe = StartExe("http://localhost:8081"))
            {
                try
                {
                    // An exe that exits early also ends the wait, so the failure shows at Connect
                    // rather than after the full 60 seconds.
                    Assert.True(SpinWait.SpinUntil(() => Listening(8081) || exe.HasExited, 60000));
                    var browser = new BlockingCollection<string>();
                    var schemaplic = new BlockingCollection<string>();
                    // Each message is then taken from the other client's queue: "one", sent
                    // through FromBrowser, must come out of the schemaplic queue as "browser one".
                    IHubProxy fromBrowser = await Connect(browser), fromSchemaplic = await Connect(schemaplic);
                    string message;
                    await fromBrowser.Invoke("FromBrowser", "one");
                    Assert.True(schemaplic.TryTake(out message, 10000));
                    Assert.Equal("browser one", message);
                    await fromSchemaplic.Invoke("FromSchemaplic", "two");
                    Assert.True(browser.TryTake(out message, 10000));
                    Assert.Equal("schemaplic two", message);
                    await fromBrowser.Invoke("FromBrowser", "three");
                    Assert.True(schemaplic.TryTake(out message, 10000));
                    Assert.Equal("browser three", message);

                    // The pseudo-terminal turns the Ctrl+C character written to its input into an
                    // interrupt for mono, as a key press would; HostConfigurator.Run cancels the
                    // termination and sets its stop event.
                    exe.StandardInput.Write("\u0003");
                    exe.StandardInput.Flush();
                    Assert.True(exe.WaitForExit(30000));
                    // 0 is TopshelfExitCode.Ok, the default m_ExitCode that Run returns after
                    // m_Stop when nothing called Stop with another code.
                    Assert.Equal(0, exe.ExitCode);
                }
                finally
                {
                    // Killing a process left behind by a failed assertion frees port 8081 for
                    // later runs.
                    if (!exe.HasExited)
                    {
                        exe.Kill();
                    }
                }
            }
            var log = ServerTests.Log();
            Assert.Contains(log, e => e.Message == "Service à l'écoute sur http://localhost:8081");
            Assert.Contains(log, e => e.Message == "FromSchemaplic: two");
        }

        [Theory]
        [InlineData("", "Le champ HubUrl doit être correctement rempli")]
        [InlineData("ftp://localhost:8082", "Le champ HubUrl n'est pas une URL valide")]
        public void StartFailsOnBadHubUrl(string hubUrl, string error)
        {
            // With a bad HubUrl the service's Start returns false without calling Stop, so Run
            // maps the default Ok exit code to StartServiceFailed.
            RunExe(hubUrl, "", TopshelfExitCode.StartServiceFailed);
            Assert.Contains(ServerTests.Log(), e => e.EntryType == EventLogEntryType.Error && e.Message.StartsWith("SignalRService::Start" + Environment.NewLine + "System.Exception: " + error));
        }

        [Fact]
        public void InstallAndUninstallRunTheirActions()
        {
            // Install and uninstall return before m_Start is called, so no server starts; the
            // output line quotes the service name.
            Assert.Contains("\"SignalR Server\"", RunExe("http://localhost:8083", "install", TopshelfExitCode.Ok));
            RunExe("http://localhost:8083", "uninstall", TopshelfExitCode.Ok);
            var log = ServerTests.Log();
            // The AfterInstall and AfterUninstall actions are expected to log under the source
            // "SignalR Server", each message starting with the current short date.
            Assert.Contains(log, e => e.Source == "SignalR Server" && e.Message.StartsWith("Service installé le " + DateTime.Now.ToShortDateString()));
            Assert.Contains(log, e => e.Source == "SignalR Server" && e.Message.StartsWith("Service désinstallé le " + DateTime.Now.ToShortDateString()));
        }
    }
}
