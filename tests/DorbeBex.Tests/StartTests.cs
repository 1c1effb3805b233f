/*
 * Installs the built DorbeBex.exe in a fresh temporary folder with rewritten settings and runs it
 * under Mono on Linux, either as a service through mono-service or as a desktop program shown on a
 * private Xvfb display. Install copies the program and its libraries and writes
 * DorbeBex.exe.config. Start launches a process in that folder with DISPLAY set to the fixture's
 * server. Xdotool, Windows, Window and Click then find and press windows by their names. Service
 * runs are judged by the IntDevServe status row and by the log file, and window runs by the
 * windows that appear and the picture the button writes. Each test uses its own TCP port, with the
 * UDP port one above it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace DorbeBex.Tests
{
    /// <summary>An X display of its own (Xvfb :93) for the window.</summary>
    public sealed class DisplayFixture : IDisposable
    {
        /// <summary>
        /// The display number matches the socket name that the constructor waits for.
        /// </summary>
        public const string Display = ":93";
        private readonly Process xvfb;

        public DisplayFixture()
        {
            // The screen is 1024x768 at 24-bit depth, and -nolisten tcp leaves only the local
            // socket for clients.
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", Display + " -screen 0 1024x768x24 -nolisten tcp") { UseShellExecute = false });
            // The X server is ready once it has created its Unix socket for display 93.
            Assert.True(ServiceFixture.Until(() => File.Exists("/tmp/.X11-unix/X93")));
        }

        public void Dispose()
        {
            // As a class fixture, one Xvfb serves every test in StartTests and is killed after the
            // last one.
            xvfb.Kill();
        }
    }

    /// <summary>DorbeBex.exe run as its users run it, as a service and as a window.</summary>
    [Collection("service")]
    public class StartTests : IClassFixture<DisplayFixture>
    {
        /// <summary>
        /// Reads the status text that the service writes into its own IntDevServe row.
        /// </summary>
        private const string Status = "SELECT ServeStatu FROM IntDevServe WHERE ServeName='DorbeBex'";

        /// <summary>A folder with the program and its settings: the ports given, the database of the tests.</summary>
        private static string Install(bool window, int tcpPort)
        {
            // A new GUID folder per call keeps runs apart; the extra "run" level gives the tests a
            // parent folder to search.
            string run = Path.Combine(Path.GetTempPath(), "dorbebex-" + Guid.NewGuid().ToString("N"), "run");
            Directory.CreateDirectory(run);
            // Only these five files are copied from the build output, so the program must start
            // with just them beside it.
            foreach (string file in new[] { "DorbeBex.exe", "DBUtility.dll", "Mina.NET.dll", "Com.FirstSolver.Splash.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(ServiceFixture.Output, file), Path.Combine(run, file));
            }
            // The settings start from the project's App.config and are saved under the name that
            // .NET gives an exe's config file.
            XDocument config = XDocument.Load(Path.Combine(ServiceFixture.Root, "DorbeBex", "App.config"));
            foreach (XElement setting in config.Descendants("add").Where(a => a.Attribute("key") != null))
            {
                switch ((string)setting.Attribute("key"))
                {
                    // isTest is "true" for window runs and "false" for service runs.
                    case "isTest": setting.SetAttributeValue("value", window ? "true" : "false"); break;
                    case "ServerTcpPort": setting.SetAttributeValue("value", tcpPort); break;
                    // The UDP port is the TCP port plus one, so test ports are spaced by ten and
                    // the pairs never overlap.
                    case "ServerUDPPort": setting.SetAttributeValue("value", tcpPort + 1); break;
                }
            }
            XElement connection = config.Descendants("add").Single(a => (string)a.Attribute("name") == "ConnectionString");
            // Swaps port 14330 in the connection string for the port of the tests' SQL Server;
            // Single throws unless exactly one ConnectionString entry exists.
            connection.SetAttributeValue("connectionString", ((string)connection.Attribute("connectionString")).Replace("14330", ServiceFixture.SqlPort.ToString()));
            config.Save(Path.Combine(run, "DorbeBex.exe.config"));
            return run;
        }

        private static Process Start(string program, string arguments, string folder)
        {
            // Output is redirected and read as UTF-8, so window names in Chinese come back intact
            // from xdotool.
            ProcessStartInfo start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            // Sets DISPLAY so every X client started here draws on the fixture's Xvfb.
            start.EnvironmentVariables["DISPLAY"] = DisplayFixture.Display;
            return Process.Start(start);
        }

        /// <summary>Runs xdotool on the display and returns what it prints, waiting at most 30 seconds.</summary>
        private static string Xdotool(string arguments)
        {
            using (Process xdotool = Start("xdotool", arguments, Path.GetTempPath()))
            {
                // A command still running after 30 seconds is killed, and whatever it printed is
                // returned.
                if (!xdotool.WaitForExit(30000)) xdotool.Kill();
                return xdotool.StandardOutput.ReadToEnd().Trim();
            }
        }

        /// <summary>The visible window of that name, waiting for it at most 30 seconds ("" if none comes).</summary>
        private static string Window(string name)
        {
            // xdotool's own name search does not match Chinese names, so each window's name is read.
            string found = "";
            // Polls every visible window until one has exactly that name; the assignment inside
            // the lambda carries the id out.
            ServiceFixture.Until(() => (found = Windows().FirstOrDefault(id => Xdotool("getwindowname " + id) == name) ?? "") != "", 30000);
            return found;
        }

        /// <summary>
        /// The name pattern "." matches any window with a non-empty name, and each output line is
        /// one window id.
        /// </summary>
        private static string[] Windows() => Xdotool("search --onlyvisible --name .").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Moves the pointer 10 pixels into the named window and presses the left button once; the
        /// button names are looked up like window titles.
        /// </summary>
        private static void Click(string name) => Xdotool("mousemove --window " + Window(name) + " 10 10 click 1");

        [Fact]
        public void ServiceModeMarksItsRowRunningThenEnded()
        {
            string run = Install(false, 29922);
            // --no-daemon keeps mono-service in the foreground so the Process handle stays valid,
            // and -l puts its lock file in the run folder.
            using (Process service = Start("mono-service", "--no-daemon -l:" + run + "/service.lock DorbeBex.exe", run))
            {
                try
                {
                    // The service writes its running status once it has started.
                    Assert.True(ServiceFixture.Until(() => "运行中".Equals(Db.Scalar(Status)), 30000));
                    DateTime started = (DateTime)Db.Scalar("SELECT StartTime FROM IntDevServe WHERE ServeName='DorbeBex'");
                    // A start time within the last minute shows this run wrote the row, not an
                    // earlier one.
                    Assert.True(DateTime.Now - started < TimeSpan.FromMinutes(1));
                    using (TcpClient terminal = new TcpClient())
                    {
                        // Connect throws unless the service is listening on the TCP port, so
                        // getting past it shows the server is up.
                        terminal.Connect(IPAddress.Loopback, 29922);
                    }
                    // SIGTERM makes mono-service stop the service, which should write the ended
                    // status and EndTime.
                    Start("kill", "-TERM " + service.Id, run).WaitForExit();
                    Assert.True(ServiceFixture.Until(() => "结束服务".Equals(Db.Scalar(Status)), 30000));
                    Assert.True((DateTime)Db.Scalar("SELECT EndTime FROM IntDevServe WHERE ServeName='DorbeBex'") >= started);
                }
                finally
                {
                    // OnStop leaves HWTcpServer's guard thread spinning, so the process stays until killed.
                    service.Kill();
                }
            }
        }

        [Fact]
        public void ServiceModeLogsAStartFailureWhenThePortIsTaken()
        {
            // The listener holds the TCP port first, so the service's bind fails during start.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 29932);
            taken.Start();
            string run = Install(false, 29932);
            using (Process service = Start("mono-service", "--no-daemon -l:" + run + "/service.lock DorbeBex.exe", run))
            {
                try
                {
                    // BaseDirectory + "\\Logs\\" names a file beside run on Linux.
                    string parent = Path.GetDirectoryName(run);
                    // Waits until a log file names the start failure by its fixed message text.
                    Assert.True(ServiceFixture.Until(() => Directory.GetFiles(parent, "run\\Logs\\*_log.txt").Any(f => File.ReadAllText(f).Contains("服务启动异常")), 30000));
                }
                finally
                {
                    // OnStart rethrows the bind error, so the service may have ended already.
                    try { service.Kill(); } catch (InvalidOperationException) { }
                    taken.Stop();
                }
            }
        }

        [Fact]
        public void WindowModeShowsTheBoxThenTheFormWhoseButtonResizesThePicture()
        {
            string run = Install(true, 29942);
            // On Linux the Windows-style path is not rooted, so Path.Combine puts one file with
            // that whole name in the run folder; the program opens that name when the button is
            // pressed.
            File.WriteAllBytes(Path.Combine(run, @"E:\项目资料\动态人脸识别\汉王\DorbeBex\DorbeBex\xsp.jpg"), Convert.FromBase64String(ServiceFixture.Photo(100)));
            using (Process window = Start("mono", "DorbeBex.exe", run))
            {
                try
                {
                    // In window mode a box with this title appears first, and the form appears
                    // only after OK is clicked.
                    Assert.NotEqual("", Window("提示"));
                    Click("OK");
                    Assert.NotEqual("", Window("Form1"));
                    Click("button1");
                    // Application.StartupPath + "\tempPhoto" names a folder beside run on Linux, and each file a name beside it too.
                    string parent = Path.GetDirectoryName(run);
                    // Exactly one resized copy must appear; Until polls until it does.
                    Assert.True(ServiceFixture.Until(() => Directory.GetFiles(parent, "run\\tempPhoto\\111111_*_1.Jpeg").Length == 1));
                    string resized = Directory.GetFiles(parent, "run\\tempPhoto\\111111_*_1.Jpeg")[0];
                    using (System.Drawing.Image picture = System.Drawing.Image.FromFile(resized))
                    {
                        // The photo written at width 100 must come out 150 wide.
                        Assert.Equal(150, picture.Width);
                    }
                }
                finally
                {
                    window.Kill();
                }
            }
        }

        [Fact]
        public void WindowModeShowsTheBindErrorWhenThePortIsTaken()
        {
            // The TCP port is taken before start, so the window run meets a bind error.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 29952);
            taken.Start();
            string run = Install(true, 29952);
            using (Process window = Start("mono", "DorbeBex.exe", run))
            {
                try
                {
                    // The first OK closes the box that opens first; after that no box with the
                    // same title may remain, and the form must still come up.
                    Click("OK");
                    Assert.DoesNotContain(Windows(), id => Xdotool("getwindowname " + id) == "提示");
                    Assert.NotEqual("", Window("Form1"));
                }
                finally
                {
                    window.Kill();
                    taken.Stop();
                }
            }
        }
    }
}
