/*
 * Sends face-recognition records to the running service over a Terminal connection, then reads the
 * test database to check where each record was stored under the storage modes that
 * ServiceFixture.Register gives a newly registered device. Each test registers its own serial, so
 * queries filtered by machine_sn or DevSN see only that test's rows. Send wraps every request and
 * fails the test unless the reply is a successful RecogniseResult. Tables without a prefix are
 * read from the default database, while the [C1] and [C2] prefixes reach the other databases that
 * modes 2 and 3 write to.
 */
using System;
using System.Data;
using System.IO;
using DorbeBex.BLL;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorbeBex.Tests
{
    /// <summary>RecogniseResult records, stored as each mode says.</summary>
    [Collection("service")]
    public class RecordTests
    {
        /// <summary>
        /// xUnit supplies this instance through the constructor because the class belongs to the
        /// "service" collection, and it gives access to the running server.
        /// </summary>
        private readonly ServiceFixture fixture;

        public RecordTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Keeps seconds and fractions at zero and stays one minute behind now, so the value read
        /// back from the database compares exactly. At 14:37:52 it gives 14:36:00; at minute 0,
        /// AddMinutes(-1) moves into the previous hour.
        /// </summary>
        private static DateTime Time() => DateTime.Today.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute - 1);

        /// <summary>
        /// Opens one Terminal per record and disposes it afterwards, so records never share a
        /// connection.
        /// </summary>
        private static void Send(string sn, string id, DateTime time, string photo = null)
        {
            using (Terminal terminal = new Terminal())
            {
                // A null photo is replaced by the fixture's default picture, so every record
                // carries an image.
                JObject reply = terminal.Request(Terminal.Record(sn, id, time, photo ?? ServiceFixture.Photo()));
                Assert.Equal("RecogniseResult", (string)reply["RETURN"]);
                Assert.Equal("success", (string)reply["PARAM"]["result"]);
            }
        }

        [Fact]
        public void Mode1StoresThePhotoFileAndTheRecord()
        {
            string sn = ServiceFixture.Register("1");
            DateTime time = Time();
            Send(sn, "1001", time);

            // Rows[0] throws if no photo row was written, so the indexing also checks that the row
            // exists.
            DataRow photo = Db.Rows("SELECT * FROM kqphotoes_temp WHERE machine_sn=@p0", sn).Rows[0];
            Assert.Equal("1001", photo["badgenumber"]);
            Assert.Equal(time, photo["checktime"]);
            string folder = "photoes\\" + time.ToString("yyyyMMdd");
            Assert.Equal(folder, photo["photopath"]);
            // The file name joins the program name, the scan time down to milliseconds, and the
            // badge number.
            Assert.Equal("DorbeBex-" + time.ToString("yyyyMMddHHmmssfff") + "-1001.JPEG", photo["photoname"]);
            // The check joins folder and name with a backslash, in the same form the service
            // stores them.
            Assert.True(File.Exists(folder + "\\" + photo["photoname"]));
            DataRow record = Db.Rows("SELECT * FROM KqJLLS_temp WHERE machine_sn=@p0", sn).Rows[0];
            Assert.Equal("1001", record["BadgeNumber"]);
            Assert.Equal(time, record["CheckTime"]);
            Assert.Equal(7, record["AreaID"]);
        }

        [Fact]
        public void AVisitorGoesToFKEmpInOutAndAnOldRecordIsOnlyLogged()
        {
            string sn = ServiceFixture.Register("1");
            Send(sn, "FK42", Time());
            // A badge starting with "FK" is expected in FKEmpInOut, keyed by Kaoqinhao, and must
            // not appear in KqJLLS_temp.
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM FKEmpInOut WHERE Kaoqinhao=@p0", "FK42")));
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM KqJLLS_temp WHERE machine_sn=@p0", sn)));

            // A scan seven months old must not be stored; the next lines check that no photo row
            // was written and that a log entry was.
            Send(sn, "1002", DateTime.Now.AddMonths(-7));
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM kqphotoes_temp WHERE machine_sn=@p0", sn)));
            // Calls the log timer's handler directly, so pending log lines reach SysLog now rather
            // than on the timer's schedule.
            fixture.Server.timerLineLogManage.TheTimeoutWriteSysLog(null, null);
            // The LIKE pattern expects the fixed message text, then the badge, then the serial, in
            // that order within one message.
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM SysLog WHERE Message LIKE @p0", "%设备识别记录时间异常%1002%" + sn + "%")));
        }

        [Fact]
        public void Mode2KeepsEachCompanysPhotosInItsCodeFolder()
        {
            string sn = ServiceFixture.Register("2", db: "C2");
            DateTime time = Time();
            Send(sn, "2001", time);
            DataRow photo = Db.Rows("SELECT * FROM [C2].dbo.kqphotoes_temp WHERE machine_sn=@p0", sn).Rows[0];
            // In mode 2 the photo folder puts the company folder between photoes and the day.
            Assert.Equal("photoes\\E002\\" + time.ToString("yyyyMMdd"), photo["photopath"]);
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM [C2].dbo.KqJLLS_temp WHERE machine_sn=@p0", sn)));
        }

        [Fact]
        public void Mode3WritesEveryTableOfDevTypeUseWithTheEmployeesId()
        {
            string sn = ServiceFixture.Register("3", devTypeUse: "4,3,0", inout: 1, inSchool: 1);
            // The employee starts with inout 0 and a lasttime years in the past, so the later
            // checks can tell that the record changed both.
            Db.Exec("INSERT INTO [C1].dbo.EmpInfo (Name, Kaoqinhao, Status, UpdateTime, inout, lasttime) VALUES (@p0, @p1, 1, @p2, 0, @p3)",
                "李四", "3001", DateTime.Now, new DateTime(2020, 1, 1));
            int empId = Convert.ToInt32(Db.Scalar("SELECT EmpID FROM [C1].dbo.EmpInfo WHERE Kaoqinhao=@p0", "3001"));
            DateTime time = Time();
            Send(sn, "3001", time);

            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM [C1].dbo.kqphotoes_temp WHERE machine_sn=@p0", sn)));
            Assert.Equal(empId, Db.Scalar("SELECT empid FROM [C1].dbo.SSRoomKqJl WHERE machine_sn=@p0", sn));
            Assert.Equal(empId, Db.Scalar("SELECT EmpID FROM [C1].dbo.MeetingAttenJL WHERE machine_sn=@p0", sn));
            Assert.Equal(time, Db.Scalar("SELECT CheckTime FROM [C1].dbo.KqJLLS_temp WHERE machine_sn=@p0", sn));
            // The record must also update the employee row: inout becomes 1 and lasttime becomes
            // the scan time.
            DataRow employee = Db.Rows("SELECT inout, lasttime FROM [C1].dbo.EmpInfo WHERE EmpID=@p0", empId).Rows[0];
            Assert.Equal(1, employee["inout"]);
            Assert.Equal(time, employee["lasttime"]);

            // A record sent days later counts for the day of its scan.
            DateTime earlier = time.AddDays(-2);
            // The same badge is sent again with a scan time two days earlier.
            Send(sn, "3001", earlier);
            // everyday holds the scan day as a yyyyMMdd integer; a scan on the 3rd of a month
            // stores that day, not the day the record arrived.
            Assert.Equal(int.Parse(earlier.ToString("yyyyMMdd")), Db.Scalar("SELECT everyday FROM [C1].dbo.KqJLLS_temp WHERE machine_sn=@p0 AND CheckTime=@p1", sn, earlier));
        }

        [Fact]
        public void ASerialWithAQuoteIsStoredInEveryMode()
        {
            foreach (string mode in new[] { "1", "3", "4" })
            {
                // The serial ends in a single quote followed by Q; mode 3 gets the device uses
                // "3,1,5", and the other modes get "0".
                string sn = ServiceFixture.Register(mode, devTypeUse: mode == "3" ? "3,1,5" : "0", area: "12", sn: ServiceFixture.NewSn() + "'Q");
                Send(sn, "6001", Time());
                string db = mode == "3" ? "[C1].dbo." : "";
                // In mode 3, each of these three tables must hold the record; the other modes
                // write only KqJLLS_temp.
                foreach (string table in mode == "3" ? new[] { "MeetingAttenJL", "wmMjjl", "KqJLLS_temp" } : new[] { "KqJLLS_temp" })
                {
                    // wmMjjl names its serial column DevSN, and the other tables use machine_sn.
                    string column = table == "wmMjjl" ? "DevSN" : "machine_sn";
                    Assert.Equal(1, Convert.ToInt32(Db.Scalar($"SELECT count(*) FROM {db}{table} WHERE {column}=@p0", sn)));
                }
            }
        }

        [Fact]
        public void Mode4SkipsARecordThatKqJLLS1DaysHolds()
        {
            string sn = ServiceFixture.Register("4", area: "12");
            DateTime time = Time();
            Send(sn, "4001", time);
            // In mode 4 the area given at registration goes into DeptID of both the photo row and
            // the record row.
            Assert.Equal(12, Db.Scalar("SELECT DeptID FROM kqphotoes_temp WHERE machine_sn=@p0", sn));
            Assert.Equal(12, Db.Scalar("SELECT DeptID FROM KqJLLS_temp WHERE machine_sn=@p0", sn));

            // A row already in KqJLLS1Days with the same badge, time and area makes the service
            // skip the incoming record.
            Db.Exec("INSERT INTO KqJLLS1Days (BadgeNumber, CheckTime, AreaID) VALUES (@p0, @p1, 12)", "4002", time);
            Send(sn, "4002", time);
            Assert.Equal(0, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM KqJLLS_temp WHERE BadgeNumber=@p0", "4002")));
        }
    }
}
