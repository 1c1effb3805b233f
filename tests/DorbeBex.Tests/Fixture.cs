using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Runtime.Caching;
using DBUtility;
using DorbeBex.BLL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeBex.Tests
{
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// The SQL Server stand-in with the site database DorbeBex and the company databases C1 to C3,
    /// and HWTcpServer opened in this process as the program opens it (ports of App.config).
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const int TcpPort = 19922, UdpPort = 19923, SqlPort = 14331;
        public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Root = Path.GetFullPath(Path.Combine(Output, "../../../../.."));
        private readonly Process sql;

        public ServiceFixture()
        {
            sql = StartSql(SqlPort, "DorbeBex", "C1", "C2", "C3");
            Db.Exec("INSERT INTO Enterprise (Code, DBName, Status) VALUES (@p0, @p1, 1), (@p2, @p3, 1), (@p4, @p5, 1)", "E001", "C1", "E002", "C2", "E003", "C3");
            Server = new HWTcpServer();
            Server.open();
            // open() starts a thread that spins while IsServerRunning holds: end it, the listeners stay.
            Field(Server, "IsServerRunning").SetValue(Server, false);
            // The tests raise the timers' handlers themselves.
            ((System.Timers.Timer)Field(Server.timerKqjlDeal, "timer").GetValue(Server.timerKqjlDeal)).Stop();
            ((System.Timers.Timer)Field(Server.timerLineMachines, "timer").GetValue(Server.timerLineMachines)).Stop();
            // IniSql upgrades a database once a process, as the mode of that moment says: mode 1
            // goes first, so that the site database has the columns of modes 1 to 3 when mode 4 runs.
            Register("1");
            cache.Setcache();
        }

        internal HWTcpServer Server { get; }

        public static FieldInfo Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>Starts the SQL Server stand-in on a fresh folder, each database made from Schema.sql.</summary>
        public static Process StartSql(int port, params string[] databases)
        {
            string configuration = Path.GetFileName(Path.GetDirectoryName(Output.TrimEnd('/', '\\')));
            string dll = Path.Combine(Root, "stubs", "SqlServer", "bin", configuration, "net10.0", "SqlServerStandIn.dll");
            string data = Path.Combine(Path.GetTempPath(), "dorbebex-" + Guid.NewGuid().ToString("N"));
            string arguments = $"\"{dll}\" --port {port} --data \"{data}\" --schema \"{Path.Combine(Root, "DorbeBex", "Schema.sql")}\" "
                + string.Join(" ", databases.Select(d => "--db " + d));
            Process process = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string line = process.StandardOutput.ReadLine();
            Assert.Contains("listening", line);
            return process;
        }

        /// <summary>Sets the mode, as DataFunction in the settings does, and drops the terminal list built for another.</summary>
        public static void Mode(string dataFunction)
        {
            TDM.DataFunction = dataFunction;
            MemoryCache.Default.Remove("Macdata");
        }

        public static string NewSn() => "SN" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();

        /// <summary>Registers a terminal where the mode's terminal list reads it; modes 2 and 3 keep its records in database db.</summary>
        public static string Register(string mode, string devTypeUse = "0", int inout = 1, int inSchool = 0, string db = "C1", string area = "7", string sn = null)
        {
            sn = sn ?? NewSn();
            if (mode == "2" || mode == "3")
            {
                Db.Exec("INSERT INTO vv_machines ([db_name], machine_sn, Area, AreaName, devType, devTypeUse, inout, InSchool, MachineAlias, Deleted) "
                    + "VALUES (@p0, @p1, @p2, @p3, 106, @p4, @p5, @p6, @p7, 0)", db, sn, area, "一区", devTypeUse, inout, inSchool, "门口");
                Db.Exec($"INSERT INTO [{db}].dbo.machines (machine_sn, Area, devType, devTypeUse, Deleted) VALUES (@p0, @p1, 106, @p2, 0)", sn, area, devTypeUse);
            }
            else
            {
                Db.Exec("INSERT INTO machines (machine_sn, Area, AreaName, devType, devTypeUse, inout, MachineAlias, Deleted) VALUES (@p0, @p1, @p2, 106, @p3, @p4, @p5, 0)",
                    sn, area, "一区", devTypeUse, inout, "门口");
            }
            Mode(mode);
            return sn;
        }

        /// <summary>A JPEG picture of the given width, as base64.</summary>
        public static string Photo(int width = 200)
        {
            using (Bitmap bitmap = new Bitmap(width, width))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.SteelBlue);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Sends a UDP heartbeat and returns the reply, or null when none comes.</summary>
        public static string Heartbeat(string sn, int milliseconds = 5000)
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { COMMAND = "DevStatus", PARAM = new { sn } }));
                udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, UdpPort));
                udp.Client.ReceiveTimeout = milliseconds;
                try
                {
                    IPEndPoint from = null;
                    return Encoding.UTF8.GetString(udp.Receive(ref from));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        public void Dispose()
        {
            sql.Kill();
        }
    }

    /// <summary>Runs SQL through DbHelperSQL with the values as parameters @p0, @p1, ...</summary>
    public static class Db
    {
        private static SqlParameter[] Parameters(object[] values) =>
            values.Select((v, i) => new SqlParameter("@p" + i, v ?? DBNull.Value)).ToArray();

        public static int Exec(string sql, params object[] values) => DbHelperSQL.ExecuteSql(sql, Parameters(values));
        public static DataTable Rows(string sql, params object[] values) => DbHelperSQL.Query(sql, Parameters(values)).Tables[0];
        public static object Scalar(string sql, params object[] values) => DbHelperSQL.GetSingle(sql, Parameters(values));
    }

    /// <summary>A terminal's TCP connection: one JSON line each way.</summary>
    public sealed class Terminal : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private readonly StreamReader reader;

        public Terminal()
        {
            client.Connect(IPAddress.Loopback, ServiceFixture.TcpPort);
            reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        }

        public TcpClient Client => client;

        public void Send(object message)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message) + "\n");
            client.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>The next line from the service, or null when none comes in time.</summary>
        public JObject Receive(int milliseconds = 10000)
        {
            client.ReceiveTimeout = milliseconds;
            try
            {
                string line = reader.ReadLine();
                return line == null ? null : JObject.Parse(line);
            }
            catch (IOException)
            {
                return null;
            }
        }

        public JObject Request(object message)
        {
            Send(message);
            return Receive();
        }

        public static object Record(string sn, string id, DateTime time, string photo) => new
        {
            COMMAND = "RecogniseResult",
            PARAM = new
            {
                capturejpg = photo, id, name = "张三", pass = "1", identifyType = "0", isUserUpdate = "0", recogPermission = "0",
                recogType = "0", sn, state = "0", tablePermission = "0", time = time.ToString("yyyy-MM-dd HH:mm:ss")
            }
        };

        public void Dispose()
        {
            client.Close();
        }
    }
}
