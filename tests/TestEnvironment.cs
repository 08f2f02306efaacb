/*
 * Shared test setup. The static constructor points the data layer and the DingTalk client at a
 * local MySQL database and at a Python server script on a free port. The helpers reset tables,
 * write the JSON file the script is given, run SQL and read the log. Tests run one at a time
 * because they share all of these.
 */
using MyHR.AlDd.Class;
using MyHRDAL;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HrDDCardAutoSyn.Tests
{
    /// <summary>
    /// The tests' database hrdd_test (made by db/setup.sh) and the DingTalk stand-in on a free port, fed
    /// by a data file that each test writes.
    /// </summary>
    public static class TestEnvironment
    {
        public const string ConnectionString = "Server=localhost;Port=3306;Database=hrdd_test;User ID=hrdd;Password=hrdd;";
        public static readonly string DataFile = Path.Combine(Path.GetTempPath(), "dingtalk_test_data.json");
        public static readonly string ApiUrl;
        /// <summary>
        /// This is the file HrLogClass writes for the name HrDDCardAutoSynLog, dated by the day the
        /// class loads.
        /// </summary>
        public static readonly string LogFile = Path.Combine(AppContext.BaseDirectory, "Log", "HrDDCardAutoSynLog" + DateTime.Now.ToString("yyyyMMdd") + ".log");

        static TestEnvironment()
        {
            THRDAL.DBType = DBType.MySql;
            THRDAL.ConnectionString = ConnectionString;
            // The data file is created before the script is launched with its path.
            WriteData(new object[0], new object[0]);
            // Port 0 lets the OS pick a free port; the listener is stopped at once so that the
            // script can bind to that number.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            Process stub = Process.Start("python3", new[] { Path.Combine(root, "stubs", "dingtalk_stub.py"), DataFile, port.ToString() });
            // The script is killed when the test process exits, so its server does not outlive the
            // run.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => stub.Kill();
            ApiUrl = "http://127.0.0.1:" + port;
            DdEnterpriseBusiness.ApiUrl = ApiUrl;
            // Waits up to 50 × 100 ms, about five seconds, for the port to accept connections,
            // then carries on whether or not it does.
            for (int i = 0; i < 50 && !CanConnect(port); i++)
            {
                Thread.Sleep(100);
            }
        }

        private static bool CanConnect(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Empties every table, and waits out the last seconds of a minute so that a test's "now" stays in one minute.</summary>
        public static void Reset()
        {
            foreach (string table in new[] { "DdAttCardBasic", "A01", "DDFieldMap", "Dd_Card", "DdSyncLog", "KCard" })
            {
                Execute("delete from " + table);
            }
            // From second 50 onward, this sleeps into the next minute; for example, at second 55
            // it waits 6 s and lands at second 1.
            if (DateTime.Now.Second >= 50)
            {
                Thread.Sleep((61 - DateTime.Now.Second) * 1000);
            }
        }

        public static void WriteData(object[] apps, object[] records)
        {
            File.WriteAllText(DataFile, JsonConvert.SerializeObject(new { apps, records }));
        }

        public static void Execute(string sql, params object[] values)
        {
            Scalar(sql, values);
        }

        public static object Scalar(string sql, params object[] values)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>Adds an account row and returns its Id.</summary>
        public static int AddAccount(string columns, params object[] values)
        {
            string names = string.Join(",", Enumerable.Range(0, values.Length).Select(i => "@p" + i));
            // The insert and LAST_INSERT_ID run in one command on one connection, so the id that
            // is read is this row's id.
            return Convert.ToInt32(Scalar("insert into DdAttCardBasic(" + columns + ") values(" + names + "); select LAST_INSERT_ID();", values));
        }

        public static long LogLength()
        {
            // A missing log counts as length 0, so a mark taken before the first write still
            // covers everything written later.
            return File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        public static string LogSince(long length)
        {
            // FileShare.ReadWrite lets the read go ahead even if another handle has the file open
            // for writing.
            using (FileStream stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = length;
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
