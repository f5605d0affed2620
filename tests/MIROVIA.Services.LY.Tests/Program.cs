using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Text;
using MIROVIA.Services.LY.Library;
using MIROVIA.Services.LY.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

// One test class at a time: Mono's test host has crashed loading assemblies on several threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIROVIA.Services.LY.Tests
{
    /// <summary>
    /// Reaches the running program over HTTP, as a client does, and its database (set by scripts/test.sh).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each setting comes from the environment and falls back to a local default.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("LY_TEST_URL") ?? "http://127.0.0.1:18080";
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("LY_TEST_DB")
            ?? "Host=127.0.0.1;Port=5432;Database=mirovia_ly_test;Username=mirovia;Password=mirovia";
        /// <summary>
        /// When AppRoot is empty, file paths resolve against the working directory.
        /// </summary>
        public static readonly string AppRoot = Environment.GetEnvironmentVariable("LY_TEST_APPROOT") ?? "";
        /// <summary>
        /// One client shared by every call, and each request waits up to 100 seconds.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

        /// <summary>
        /// A token made the way StaffLogin makes it, for a session behind the expiry check.
        /// </summary>
        public static string Token(int userId = 900000, string postName = "管理员", long company = 1)
        {
            // LoginDate is now, so the session passes the expiry check. The defaults give user
            // 900000 with post 管理员 in company 1.
            UserSession session = new UserSession
            {
                UserId = userId,
                UserName = "TEST" + userId,
                LoginDate = DateTime.Now,
                LoginType = "网页",
                StockId = 1,
                Company = company,
                PostName = postName,
                Country = 0,
                AllCompany = company.ToString(),
                AllCountry = "-1"
            };
            // Encrypted with LoginContextEncryKey.Key, the key tests also use to read staff and
            // peer tokens back.
            return EncryDecryHelper.DESEncrypt(JsonConvert.SerializeObject(session), LoginContextEncryKey.Key);
        }

        /// <summary>
        /// POST /api/{controller}/{action} with a JSON body; the response, parsed.
        /// </summary>
        public static JObject Post(string path, object body, string host = null)
        {
            // A string body is sent as it is, and anything else is serialized to JSON. A response
            // that is not a JSON object makes JObject.Parse throw.
            return JObject.Parse(Send(HttpMethod.Post, path, body is string ? (string)body : JsonConvert.SerializeObject(body), host).Content.ReadAsStringAsync().Result);
        }

        public static HttpResponseMessage Send(HttpMethod method, string path, string json, string host = null, IDictionary<string, string> headers = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, BaseUrl + path);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            if (host != null)
            {
                // Replaces the Host header that would otherwise come from BaseUrl.
                request.Headers.Host = host;
            }
            foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
            {
                // TryAddWithoutValidation lets through headers that HttpClient would reject. A
                // header it still cannot add is dropped, because the result is ignored.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // Blocks on the result, so each call finishes before the next step. Parallel test runs
            // are disabled for the assembly.
            return client.SendAsync(request).Result;
        }

        /// <summary>
        /// Runs SQL against the test database; the first result set.
        /// </summary>
        public static DataTable Sql(string sql, params object[] args)
        {
            // A new connection per call, so each statement commits on its own and its rows remain
            // after the test.
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // Arguments bind in order to @p0, @p1 and so on. null is sent as DBNull, which
                    // stores SQL NULL.
                    cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
                }
                conn.Open();
                DataTable table = new DataTable();
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    // Only the first result set is loaded. A query with no rows gives an empty
                    // table, and callers reading Rows[0] then throw.
                    table.Load(reader);
                }
                return table;
            }
        }

        /// <summary>
        /// The program's log file.
        /// </summary>
        public static string Log()
        {
            string path = Path.Combine(AppRoot, "Logs", "log.txt");
            // FileShare.ReadWrite lets the log be read while the program still has it open for
            // writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
