/*
 * Starts SignalRService inside the test process, once and only when a test first needs its URL,
 * and checks it through real HTTP and hub calls: cross-origin and JSONP answers, logging of hub
 * errors with their inner exceptions, and Logger's filtering, truncation and object dumps. The
 * static constructor points Mono's event log at a fresh temporary location before any test logs,
 * and Log reads every entry back from there. ProgramTests reuses both, so its child processes log
 * to the same place. FailingHub gives the server a hub method that only throws.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace SchemaplicSrvSr.Tests
{
    public class FailingHub : Hub
    {
        public void Fail(string marker)
        {
            // The marker is both the message and, after "inner ", the inner message, so
            // LogsHubErrorsAndTheirInnerException can find both log entries and check that the
            // client's error lacks it.
            throw new InvalidOperationException(marker, new ArgumentException("inner " + marker));
        }
    }

    // One server for the whole run: SignalR's GlobalHost lets Startup configure it once in a process.
    public class ServerTests
    {
        /// <summary>
        /// A new GUID-named path per run keeps entries from earlier runs out of Log; the "local:"
        /// prefix makes Mono keep the event log as files under that path.
        /// </summary>
        internal static readonly string LogType = "local:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Lazy runs this once, whichever test reads s_Url first; Start gets no HostControl, and
        /// the URL comes from the HubUrl setting in the test assembly's config.
        /// </summary>
        private static readonly Lazy<string> s_Url = new Lazy<string>(() =>
        {
            Assert.True(new SignalRService().Start(null));
            return ConfigurationManager.AppSettings["HubUrl"];
        });

        /// <summary>
        /// Setting the variable here, before any test body runs, makes the service's first log
        /// entry go to LogType's location.
        /// </summary>
        static ServerTests()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", LogType);
        }

        internal static EventLogEntry[] Log()
        {
            // Without an Application log, that is before anything has been logged, this gives an
            // empty array rather than opening a log that does not exist.
            return EventLog.Exists("Application") ? new EventLog("Application").Entries.Cast<EventLogEntry>().ToArray() : new EventLogEntry[0];
        }

        [Fact]
        public async Task AnswersOtherOriginsAndJsonp()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Origin", "http://page.test");
            // callback=cb asks for JSONP, so the negotiate answer comes back as JSON wrapped in a
            // call to cb.
            var response = await client.GetAsync(s_Url.Value + "/signalr/negotiate?clientProtocol=1.5&connectionData=%5B%7B%22name%22%3A%22schemaplichub%22%7D%5D&callback=cb");
            Assert.StartsWith("cb({\"Url\":\"/signalr\"", await response.Content.ReadAsStringAsync());
            // The CORS middleware echoes the request's Origin instead of answering with a
            // wildcard, because credentials are allowed.
            Assert.Equal("http://page.test", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Credentials").Single());

            // This OPTIONS request also carries the client's default Origin and asks for a method,
            // so UseCors answers it itself without calling SignalR, and the body stays empty.
            var preflight = new HttpRequestMessage(HttpMethod.Options, s_Url.Value + "/signalr/negotiate");
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            preflight.Headers.Add("Access-Control-Request-Headers", "x-token");
            response = await client.SendAsync(preflight);
            Assert.Equal("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("x-token", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Empty(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task LogsHubErrorsAndTheirInnerException()
        {
            string marker = Guid.NewGuid().ToString();
            using (var connection = new HubConnection(s_Url.Value))
            {
                var hub = connection.CreateHubProxy("FailingHub");
                await connection.Start();
                // The error the client sees must not contain the marker, while the server's log
                // must hold both the exception and its inner exception.
                Assert.DoesNotContain(marker, (await Assert.ThrowsAnyAsync<Exception>(() => hub.Invoke("Fail", marker))).Message);
            }
            var log = Log();
            Assert.Contains(log, e => e.Message.StartsWith("System.InvalidOperationException: " + marker));
            Assert.Contains(log, e => e.Message.StartsWith("System.ArgumentException: inner " + marker));
        }

        [Fact]
        public void LoggerKeepsItsRules()
        {
            string marker = Guid.NewGuid().ToString();
            // The flag gates debug entries: with false nothing is logged, with true the message is
            // logged unchanged.
            Logger.LogDebug("off " + marker, false);
            Logger.LogDebug("on " + marker, true);
            // 36 characters of marker plus 40000 of x exceed the limit, so the entry is cut to
            // exactly 30000 characters, with the truncation notice at the end directly after the
            // remaining x's.
            Logger.LogInformation(marker + new string('x', 40000));
            // The object is expected as indented JSON on the lines after "thing object dump:".
            Logger.LogObjectDump(new { Name = marker }, "thing");
            Assert.Throws<ArgumentNullException>(() => Logger.LogException(null));

            // Filtering by this test's GUID leaves out entries from other tests, from earlier runs
            // and from the running server.
            var entries = Log().Where(e => e.Message.Contains(marker)).ToArray();
            Assert.DoesNotContain(entries, e => e.Message.StartsWith("off "));
            Assert.Contains(entries, e => e.Message == "on " + marker);
            string truncated = entries.Single(e => e.Message.StartsWith(marker + "x")).Message;
            Assert.Equal(30000, truncated.Length);
            Assert.EndsWith("x... | Log Message Truncated [ Limit: 30000 ]", truncated);
            string newLine = Environment.NewLine;
            Assert.Contains(entries, e => e.Message == "thing object dump:" + newLine + "{" + newLine + "  \"Name\": \"" + marker + "\"" + newLine + "}");
        }
    }
}
