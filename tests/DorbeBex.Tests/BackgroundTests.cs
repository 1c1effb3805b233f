/*
 * Drives the service's background timers directly and checks what they leave behind. The first
 * test checks that online times are written for terminals that sent a heartbeat. The second checks
 * that attendance records are moved out of the _temp tables. The third checks that queued log
 * entries go to a SysLog table or to the daily log file, depending on the mode. All tests share
 * one service and one database through the "service" collection, so each registers fresh terminals
 * to keep its rows apart.
 */
using System;
using System.IO;
using System.Reflection;
using DorbeBex.BLL;
using Xunit;

namespace DorbeBex.Tests
{
    /// <summary>The timers' handlers, raised here instead of waiting for their ticks.</summary>
    [Collection("service")]
    public class BackgroundTests
    {
        private readonly ServiceFixture fixture;

        public BackgroundTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Invokes the private handler by reflection with a null sender and null event arguments,
        /// matching the two-argument shape of an Elapsed handler. It runs on the test thread, so
        /// the assertions that follow already see its database writes.
        /// </summary>
        private static void Tick(object timer, string handler) =>
            timer.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(timer, new object[] { null, null });

        [Fact]
        public void OnlineTimesAreWrittenForTerminalsHeardFrom()
        {
            string heard = ServiceFixture.Register("1"), silent = ServiceFixture.Register("1");
            Assert.NotNull(ServiceFixture.Heartbeat(heard));
            // Both terminals are registered in mode 1, but only the one whose heartbeat was
            // answered gets CNTTimes; the silent one stays NULL.
            Tick(fixture.Server.timerLineMachines, "UpdateConTime");
            DateTime online = (DateTime)Db.Scalar("SELECT CNTTimes FROM machines WHERE machine_sn=@p0", heard);
            Assert.True(DateTime.Now - online < TimeSpan.FromMinutes(1));
            Assert.Null(Db.Scalar("SELECT CNTTimes FROM machines WHERE machine_sn=@p0", silent));
        }

        [Theory]
        [InlineData("1", "DorbeBex")]
        [InlineData("2", "C2")]
        public void RecordsMoveOutOfTheTemporaryTables(string mode, string db)
        {
            string sn = ServiceFixture.Register(mode, db: db);
            // The database counts as due once timer_KqJLDeal seconds have passed since its last run.
            if (TimerKqjlDeal.dicDB.ContainsKey(db)) TimerKqjlDeal.dicDB[db].dte = DateTime.Now.AddHours(-1);
            using (Terminal terminal = new Terminal())
            {
                Assert.NotNull(terminal.Request(Terminal.Record(sn, "5001", DateTime.Now.AddMinutes(-1), ServiceFixture.Photo())));
            }
            // Moving dte an hour back makes the database due, so this one tick moves the record.
            // The loop then expects zero rows in each _temp table and exactly one in each
            // permanent table. This holds for both mode 1 on DorbeBex and mode 2 on C2.
            Tick(fixture.Server.timerKqjlDeal, "timer_Elapsed");
            foreach (string table in new[] { "KqJLLS_temp", "kqphotoes_temp", "KqJLLS", "KqJLLS1Days", "kqphotoes", "kqphotoes1Days" })
            {
                int expected = table.EndsWith("_temp") ? 0 : 1;
                Assert.Equal(expected, Convert.ToInt32(Db.Scalar($"SELECT count(*) FROM [{db}].dbo.{table} WHERE machine_sn=@p0", sn)));
            }
        }

        [Fact]
        public void TheLogQueueGoesToSysLogOrTheDailyFile()
        {
            // The daily file sits under Logs in the output folder and is named after today's date
            // in yyyyMMdd form followed by _log.txt.
            string file = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\" + DateTime.Now.ToString("yyyyMMdd") + "_log.txt";
            try
            {
                // In mode 1 the entry goes to the site SysLog. In mode 0, an entry naming C1 goes
                // to C1's SysLog, while one naming no database goes only to the daily file.
                ServiceFixture.Mode("1");
                LogManage.WriteLog("测试", "to-the-site-SysLog");
                fixture.Server.timerLineLogManage.TheTimeoutWriteSysLog(null, null);
                ServiceFixture.Mode("0");
                LogManage.WriteLog("测试", "to-the-daily-file");
                LogManage.WriteLog("测试", "to-the-SysLog-of-C1", "C1");
                fixture.Server.timerLineLogManage.TheTimeoutWriteSysLog(null, null);
            }
            finally
            {
                // Mode 1 is restored even if a flush throws, because later tests assume it.
                ServiceFixture.Mode("1");
            }
            // Each flush empties listLog of this test's entries.
            Assert.Empty(LogManage.listLog.FindAll(l => l.Title == "测试"));
            Assert.Equal("人脸识别HW", Db.Scalar("SELECT LogType FROM SysLog WHERE Message=@p0", "to-the-site-SysLog"));
            Assert.Equal("人脸识别HW", Db.Scalar("SELECT LogType FROM [C1].dbo.SysLog WHERE Message=@p0", "to-the-SysLog-of-C1"));
            Assert.Null(Db.Scalar("SELECT LogType FROM SysLog WHERE Message=@p0", "to-the-daily-file"));
            Assert.Contains("to-the-daily-file", File.ReadAllText(file));
        }
    }
}
