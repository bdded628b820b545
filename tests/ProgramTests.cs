/*
 * Integration tests that start the built satin-get-data program as a child process, with
 * GET_DATA_URL pointing at an HTTP listener inside the test, and then check its console output,
 * its log file and its SQLite store. Each run gets a fresh temp folder from NewFolder. Serve
 * answers requests by their order and records their bodies. WaitFor polls a condition until it
 * holds. Runs that keep polling the server are waited on until enough requests have arrived and
 * are then killed before results are read.
 */
using System.Data.SQLite;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace satin_get_data_sql.Tests
{
    // Each test starts the built program as users do, `dotnet satin-get-data.dll <args>`, on a
    // folder of its own.
    public class ProgramTests
    {
        /// <summary>
        /// Tests pass "data" and "log" when the program should get past its startup checks, and
        /// leave them out to hit the missing-folder cases. The folders are not removed afterwards.
        /// </summary>
        private static string NewFolder(params string[] subfolders)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            foreach (string subfolder in subfolders)
            {
                Directory.CreateDirectory(Path.Combine(folder, subfolder));
            }
            return folder;
        }

        private static Process Start(string url, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "satin-get-data.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // StartChecks passes an empty URL because none of its runs are expected to reach a
            // server.
            info.Environment["GET_DATA_URL"] = url;
            return Process.Start(info);
        }

        private static string Log(string folder)
        {
            string path = Path.Combine(folder, "log", "satin-get-data-log.txt");
            // A missing log file reads as empty, so WaitFor can poll before the program has
            // created it.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is checked every 100 ms, and the test fails once 30 seconds have
                // passed.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(100);
            }
        }

        // Serves each request the reply for its number (0 first) on 127.0.0.1 and records the
        // request bodies; returns the getData URL.
        private static string Serve(List<string> bodies, Func<int, (int Status, string Body)> reply)
        {
            // Port 0 makes the OS choose a free port, which is read, released and then given to
            // the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The thread is a background thread, so its endless loop does not keep the test
            // process alive.
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    (int status, string text) = reply(bodies.Count);
                    // The test thread polls bodies.Count while this thread adds to it.
                    lock (bodies)
                    {
                        bodies.Add(body);
                    }
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return $"http://127.0.0.1:{port}/dblog/getData";
        }

        [Fact]
        public void StartChecks()
        {
            // With only three arguments, the error is expected on stdout.
            using (var few = Start("", "folder", "1", "12"))
            {
                Assert.Equal("Not enough arguments provided.", few.StandardOutput.ReadToEnd().Trim());
                few.WaitForExit();
            }

            string notNumber = NewFolder("data", "log");
            // A non-numeric third argument prints nothing to stdout. The log is expected to hold
            // blank-line-separated entries: a version header first, then the parse error.
            using (var process = Start("", notNumber, "1", "abc", "127.0.0.1", "8080"))
            {
                Assert.Equal("", process.StandardOutput.ReadToEnd());
                process.WaitForExit();
            }
            string[] entries = Log(notNumber).Split("\n\n");
            Assert.Contains("satin-get-data.exe v", entries[0]);
            Assert.Contains("The input string 'abc' was not in a correct format.", entries[1]);

            string siteZero = NewFolder("data", "log");
            // Site 0 is logged as an error, and the test kills the process after that entry
            // appears instead of waiting for it to exit.
            using (var process = Start("", siteZero, "1", "0", "127.0.0.1", "8080"))
            {
                WaitFor(() => Log(siteZero).Contains("Missing IP, port, or site number."));
                process.Kill();
            }

            // Without a data folder, SQLite cannot open its database file, and the process exits.
            string noData = NewFolder("log");
            using (var process = Start("", noData, "1", "12", "127.0.0.1", "8080"))
            {
                process.WaitForExit();
            }
            Assert.Contains("unable to open database file", Log(noData));

            // Without a log folder, the failure is reported on stdout instead.
            using (var process = Start("", NewFolder(), "1", "12", "127.0.0.1", "8080"))
            {
                Assert.Contains("Log File Not found", process.StandardOutput.ReadToEnd());
                process.WaitForExit();
            }
        }

        [Fact]
        public void SyncStoresEachMessageOnceAndResumesFromTheSitesHighestId()
        {
            // m340 appears twice, and m900 belongs to site 7. The expected store holds m340 once
            // and keeps m900. The second request must resume from 341, the highest id for site 12,
            // not from 900.
            string first = "{\"data\":["
                + "{\"_id\":\"m340\",\"id\":340,\"site\":\"12\",\"tag\":\"door\",\"message\":\"opened\"},"
                + "{\"_id\":\"m341\",\"id\":341,\"site\":\"12\",\"tag\":\"alarm\",\"message\":\"armed\"},"
                + "{\"_id\":\"m340\",\"id\":340,\"site\":\"12\",\"tag\":\"door\",\"message\":\"opened\"},"
                + "{\"_id\":\"m900\",\"id\":900,\"site\":\"7\",\"tag\":\"power\",\"message\":\"restored\"}]}";
            var bodies = new List<string>();
            // Later requests get an empty batch, so the program keeps polling without new data.
            string url = Serve(bodies, number => (200, number == 0 ? first : "{\"data\":[]}"));
            string folder = NewFolder("data", "log");
            using (var process = Start(url, folder, "1", "12", "127.0.0.1", "8080"))
            {
                // Two requests show that a second round ran and which id it resumed from.
                WaitFor(() => bodies.Count >= 2);
                process.Kill();
                process.WaitForExit();
            }

            // With an empty database, the first request starts from id 0.
            Assert.Equal("{\"site\":\"12\",\"id\":0}", bodies[0]);
            Assert.Equal("{\"site\":\"12\",\"id\":341}", bodies[1]);
            var rows = new List<string>();
            using (var connection = new SQLiteConnection($"Data Source={Path.Combine(folder, "data", "SatinSync.sqlite")};Version=3;"))
            {
                connection.Open();
                using (var command = new SQLiteCommand("SELECT _id, messageNumber, site, tag, message FROM Messages ORDER BY _id", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add($"{reader[0]} {reader[1]} {reader[2]} {reader[3]} {reader[4]}");
                    }
                }
            }
            Assert.Equal(new[] { "m340 340 12 door opened", "m341 341 12 alarm armed", "m900 900 7 power restored" }, rows);
        }

        [Fact]
        public void FailedRoundIsLoggedAndPollingGoesOn()
        {
            var bodies = new List<string>();
            // Every request fails with 500. A second request arriving shows that polling continued
            // after the failure.
            string url = Serve(bodies, number => (500, ""));
            string folder = NewFolder("data", "log");
            using (var process = Start(url, folder, "1", "12", "127.0.0.1", "8080"))
            {
                WaitFor(() => bodies.Count >= 2);
                process.Kill();
                process.WaitForExit();
            }
            Assert.Contains("An error occurred:", Log(folder));
        }
    }
}
