/*
 * Polls an HTTP endpoint for messages about one site and copies them into a local SQLite database.
 * Main reads five command-line arguments and sets the static SatinPath and DatabasePath, which
 * WriteLog and the database helpers depend on, so they must be set before those are called. It
 * then creates the Messages table and runs RunApp's loop. Each pass asks the database for the
 * highest stored message number for the site, posts that number, and inserts every returned item.
 * Items whose _id is already stored are skipped, so repeated or overlapping responses add no
 * duplicate rows.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace satin_get_data_sql
{
    class Program
    {
        private static Timer timer;
        /// <summary>
        /// One client is shared by every poll in RunApp and is disposed in RunApp's finally block.
        /// </summary>
        private static HttpClient client;

        public static string SatinPath;

        static Program()
        {
            // A request that runs longer than 5000 ms is cancelled, and RunApp's generic catch
            // logs it as an error.
            client = new HttpClient
            {
                Timeout = TimeSpan.FromMilliseconds(5000) // 5 seconds timeout
            };
        }

        private static void WriteLog(object obj)
        {
            try
            {
                string logFilePath = Path.Combine(SatinPath, "log/satin-get-data-log.txt");

                // Only a string or an exact Dictionary<,> produces text; any other object leaves
                // log empty, so an empty entry is still written.
                bool isString = obj.GetType() == typeof(string);

                string log = "";

                Type type = obj.GetType();
                if (isString)
                {
                    // Log the string directly
                    log = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {obj}";
                }
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    // Log the dictionary with each key and value on a separate line
                    foreach (System.Collections.DictionaryEntry entry in (System.Collections.IDictionary)obj)
                    {
                        // Each dictionary entry gets its own timestamped line, such as "2 keys
                        // produce 2 lines".
                        log += $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {entry.Key}={entry.Value}\n";
                    }
                }

                // A new file starts with the entry itself, while appends begin with "\n", so
                // entries in an existing file are separated by a blank line.
                if (!File.Exists(logFilePath))
                {
                    // If the file doesn't exist, create it and write to it.
                    using (StreamWriter sw = File.CreateText(logFilePath))
                    {
                        sw.Write($"{log}\n");
                    }
                }
                else
                {
                    // If the file exists, open it and write to it.
                    using (StreamWriter sw = File.AppendText(logFilePath))
                    {
                        sw.Write($"\n{log}\n");
                    }
                }
            }
            catch
            {
                Console.WriteLine("Log File Not found");
            }
        }

        /// <summary>
        /// The UNIQUE constraint on _id is what lets SaveMessage's INSERT OR IGNORE drop
        /// duplicates. The site argument is not read here.
        /// </summary>
        private static void InitializeDatabase(int site)
        {
            // Connection String for SQLite
            string connectionString = $"Data Source={DatabasePath};Version=3;";

            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand(@"CREATE TABLE IF NOT EXISTS Messages (
                                        Id INTEGER PRIMARY KEY AUTOINCREMENT, 
                                        _id TEXT UNIQUE,
                                        messageNumber INTEGER,
                                        site TEXT,
                                        tag TEXT,
                                        message TEXT)", connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Opens a new connection for each item. The JSON field id is stored in the messageNumber
        /// column, which GetLatestCount later reads.
        /// </summary>
        private static void SaveMessage(dynamic item)
        {
            // Connection String for SQLite
            string connectionString = $"Data Source={DatabasePath};Version=3;";

            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                using (var command = new SQLiteCommand(@"INSERT OR IGNORE INTO Messages (_id, messageNumber, site, tag, message) VALUES (@_id, @messageNumber, @site, @tag, @message)", connection))
                {
                    command.Parameters.AddWithValue("@_id", item._id);
                    command.Parameters.AddWithValue("@messageNumber", item.id);
                    command.Parameters.AddWithValue("@site", item.site);
                    command.Parameters.AddWithValue("@tag", item.tag);
                    command.Parameters.AddWithValue("@message", item.message);

                    command.ExecuteNonQuery();
                }
            }
        }

        private static int GetLatestCount(int site)
        {
            int latestCount = 0;
            using (var connection = new SQLiteConnection($"Data Source={DatabasePath};Version=3;"))
            {
                connection.Open();
                using (var cmd = new SQLiteCommand("SELECT MAX(messageNumber) FROM Messages WHERE site = @site", connection))
                {
                    cmd.Parameters.AddWithValue("@site", site);
                    var result = cmd.ExecuteScalar();
                    // MAX over no rows gives NULL, which arrives as DBNull, so a site with no
                    // stored messages reports 0.
                    if (result != DBNull.Value)
                    {
                        latestCount = Convert.ToInt32(result);
                    }
                }
            }
            return latestCount;
        }

        private static string DatabasePath;

        private static void Main(string[] args)
        {
            try
            {
                if (args.Length < 5)
                {
                    Console.WriteLine("Not enough arguments provided.");
                    return;
                }
                SatinPath = args[0];
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                WriteLog("satin-get-data.exe v" + version);
                // int.Parse throws on a non-numeric process id, site or port, and the catch below
                // logs that message.
                var state = new
                {
                    Path = args[0],
                    ProcessId = int.Parse(args[1]),
                    Site = int.Parse(args[2]),
                    IpAddress = args[3],
                    Port = int.Parse(args[4])
                };
                DatabasePath = Path.Combine(SatinPath, "data", "SatinSync.sqlite");
                WriteLog($"db path={DatabasePath}, {state.Path}, {state.ProcessId}, {state.Site}, {state.IpAddress}, {state.Port}");
                InitializeDatabase(state.Site);
                RunApp(state).GetAwaiter().GetResult();
                // This is reached only after RunApp returns, for example when validation fails.
                // The event is never set, so the process then blocks indefinitely instead of
                // exiting.
                var resetEvent = new ManualResetEvent(false);
                resetEvent.WaitOne();
            }
            catch (Exception e)
            {
                WriteLog(e.Message);
            }
        }

        /// <summary>
        /// Deserialization maps JSON names onto these properties. _id is the deduplication key and
        /// id is the message number.
        /// </summary>
        public class DbData
        {
            public string _id { get; set; }
            public int id { get; set; }
            public string site { get; set; }
            public string tag { get; set; }
            public string message { get; set; }
        }

        public class ResponseData
        {
            public List<DbData> data { get; set; }
        }

        /// <summary>
        /// Finds the last "message number=N" recorded in satin-get-data.txt under SatinPath, and
        /// returns 0 when the file or a match is missing.
        /// </summary>
        private static int GetLastMessageNumber()
        {
            string logFilePath = Path.Combine(SatinPath, "satin-get-data.txt");

            string regexPattern = @"message number=(\d+)";
            int lastMessageNumber = 0;

            if (!File.Exists(logFilePath))
            {
                return 0;
            }

            byte[] chunk = new byte[4096];
            long fileSize;

            using (FileStream fs = new FileStream(logFilePath, FileMode.Open, FileAccess.Read))
            {
                fileSize = fs.Length;

                // Only the last 4096 bytes are scanned. For a 10000-byte file, the offset is 10000
                // - 4096 = 5904.
                long offset = fileSize - chunk.Length;
                if (offset < 0)
                {
                    offset = 0;
                    // For a 1000-byte file, the offset would be -3096, so reading starts at 0 and
                    // the buffer shrinks to 1000 bytes.
                    chunk = new byte[fs.Length]; // handle smaller files where we can't get 4096 bytes
                }

                fs.Seek(offset, SeekOrigin.Begin);
                fs.Read(chunk, 0, chunk.Length);

                // The chunk can begin partway through a multi-byte character, which decodes as a
                // replacement character rather than throwing.
                string lastChunk = Encoding.UTF8.GetString(chunk);

                var matches = Regex.Matches(lastChunk, regexPattern);
                foreach (Match match in matches)
                {
                    if (int.TryParse(match.Groups[1].Value, out int msgNumber))
                    {
                        // Later matches overwrite earlier ones, so the value that survives is the
                        // one nearest the end of the file.
                        lastMessageNumber = msgNumber; // Here on the last match in this chunk.
                    }
                }
            }

            return lastMessageNumber;
        }

        private static async Task RunApp(dynamic state)
        {
            int delay = 5000;
            int ProcessId = state.ProcessId;
            int Site = state.Site;
            string ipAddress = state.IpAddress;
            int port = state.Port;

            // Validation failure returns before the try, so the shared client is not disposed on
            // this path.
            if (string.IsNullOrEmpty(ipAddress) || port <= 0 || Site <= 0)
            {
                WriteLog("Missing IP, port, or site number.");
                return;
            }

            try
            {
                while (true)
                {
                    // The pause is reset to 5000 ms on every pass, including after errors.
                    delay = 5000;

                    try
                    {
                        int latestCount = GetLatestCount(Site);
                        // Site is sent as a JSON string and the count as a number. For site 3 with
                        // 120 stored, the body is {"site":"3","id":120}.
                        string data = $"{{\"site\":\"{Site}\",\"id\":{latestCount}}}";

                        using (var content = new StringContent(data, Encoding.UTF8, "application/json"))
                        {
                            // The GET_DATA_URL environment variable, when set, replaces the
                            // built-in address.
                            HttpResponseMessage response = await client.PostAsync(Environment.GetEnvironmentVariable("GET_DATA_URL") ?? "https://api.vendor-sync.example/dblog/getData", content);
                            // The body is read and parsed without checking the status code, so an
                            // error page surfaces as a parse or null failure in the catches below.
                            string jsonResponse = await response.Content.ReadAsStringAsync();

                            // An empty body deserializes to null, and the resulting
                            // NullReferenceException is logged by the generic catch.
                            var responseData = JsonConvert.DeserializeObject<ResponseData>(jsonResponse);

                            if (responseData.data != null && responseData.data.Any())
                            {
                                foreach (var item in responseData.data)
                                {
                                    SaveMessage(item);
                                }
                            }
                        }
                    }
                    catch (SocketException se)
                    {
                        WriteLog($"A network error occurred: {se.Message} \n parameters {ipAddress}, {port}, {Site}");
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"An error occurred: {ex.Message} \n parameters {ipAddress}, {port}, {Site}");
                    }
                    // The thread is blocked between polls, so at most one request is ever in
                    // flight.
                    Thread.Sleep(delay);
                }
            }
            catch (Exception ex)
            {
                // Errors inside the loop are caught by the inner handlers, so this logs only
                // failures that escape them, with the full stack trace.
                WriteLog(ex.ToString());
                return;
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
