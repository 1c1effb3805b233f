/*
 * Exercises the command channel between the service and a terminal. Rows queued in MachineOperComm
 * are handed out one at a time in reply to GetRequest. Each Return from the terminal records the
 * outcome in opersing and remark, and the same reply carries the next queued command. Queue
 * inserts rows with opersing 0 and returns their id, and Row reads a row back for the assertions.
 * The tests expect each CommandNum to map to a command name: for example, 105 to SetEmployee, 106
 * to DeleteEmployee, 100 to SyncTime, 114 to RestartDevice, 119 to GetDeviceInfo, 133 to
 * GetEmployeeID and 101 to GetRecord.
 */
using System;
using System.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorbeBex.Tests
{
    /// <summary>GetRequest hands out the commands queued in MachineOperComm, Return records their outcome.</summary>
    [Collection("service")]
    public class CommandTests
    {

        private static object Request(string sn) => new { COMMAND = "GetRequest", PARAM = new { sn } };

        /// <summary>
        /// Reads the new id back as max(id) right after the insert. This gives the row just written
        /// only because the assembly disables parallel test runs. dealCount and start default to
        /// null and are stored as NULL through Db's parameters.
        /// </summary>
        private static int Queue(string sn, string command, string kaoqinhao = "", int empId = 0, int? dealCount = null, DateTime? start = null)
        {
            Db.Exec("INSERT INTO MachineOperComm (machine_sn, CommandNum, EmpName, Kaoqinhao, empid, opersing, deal_count, start_date) "
                + "VALUES (@p0, @p1, @p2, @p3, @p4, 0, @p5, @p6)", sn, command, "王五", kaoqinhao, empId, dealCount, start);
            return Convert.ToInt32(Db.Scalar("SELECT max(id) FROM MachineOperComm"));
        }

        private static DataRow Row(int id) => Db.Rows("SELECT * FROM MachineOperComm WHERE id=@p0", id).Rows[0];

        [Fact]
        public void SetEmployeeCarriesThePhotoAndRecogPermission()
        {
            string sn = ServiceFixture.Register("1");
            // The machineuser row, with yzfs '7' and card C501, and the RsEmpPhoto row are keyed
            // by empid 501. The reply then carries icCard C501, recogPermission 1 and a non-empty
            // capturejpg.
            Db.Exec("INSERT INTO machineuser (empid, yzfs, EmpCard) VALUES (501, '7', 'C501')");
            Db.Exec("INSERT INTO RsEmpPhoto (EmpID, ByteData) VALUES (501, @p0)", Convert.FromBase64String(ServiceFixture.Photo()));
            int id = Queue(sn, "105", "K501", 501);
            using (Terminal terminal = new Terminal())
            {
                JObject reply = terminal.Request(Request(sn));
                Assert.Equal("GetRequest", (string)reply["RETURN"]);
                Assert.Equal("SetEmployee", (string)reply["PARAM"]["command"]);
                Assert.Equal("K501", (string)reply["PARAM"]["id"]);
                Assert.Equal("C501", (string)reply["PARAM"]["icCard"]);
                Assert.Equal(1, (int)reply["PARAM"]["recogPermission"]);
                Assert.NotEmpty(Convert.FromBase64String((string)reply["PARAM"]["capturejpg"]));
            }
            // Handing the command out raises deal_count from NULL to 1.
            Assert.Equal(1, Row(id)["deal_count"]);
        }

        [Fact]
        public void ReturnRecordsTheOutcomeAndTheNextCommandFollows()
        {
            string sn = ServiceFixture.Register("1");
            // The three commands are queued in id order, and the replies below show them going out
            // in that same order.
            int delete = Queue(sn, "106", "K601"), sync = Queue(sn, "100"), restart = Queue(sn, "114");
            using (Terminal terminal = new Terminal())
            {
                JObject reply = terminal.Request(Request(sn));
                Assert.Equal("DeleteEmployee", (string)reply["PARAM"]["command"]);
                Assert.Equal("K601", (string)reply["PARAM"]["id"]);

                // A success result sets opersing to 1 with the remark 执行成功！. A fail result sets -1
                // and copies reason into remark. Either way, the reply already carries the next
                // command.
                reply = terminal.Request(new { COMMAND = "Return", PARAM = new { result = "success" } });
                Assert.Equal(1, Row(delete)["opersing"]);
                Assert.Equal("执行成功！", Row(delete)["remark"]);
                Assert.Equal("SyncTime", (string)reply["PARAM"]["command"]);
                // SyncTime carries the service's current time, which the test accepts within one
                // minute.
                Assert.True(DateTime.Now - DateTime.Parse((string)reply["PARAM"]["time"]) < TimeSpan.FromMinutes(1));

                reply = terminal.Request(new { COMMAND = "Return", PARAM = new { result = "fail", reason = "设备忙" } });
                Assert.Equal(-1, Row(sync)["opersing"]);
                Assert.Equal("设备忙", Row(sync)["remark"]);
                Assert.Equal("RestartDevice", (string)reply["PARAM"]["command"]);
                // The next command counts as handed out (deal_count 1) as soon as it appears in a
                // reply.
                Assert.Equal(1, Row(restart)["deal_count"]);
            }
        }

        [Fact]
        public void ReturnFillsMachinesAndMachineEmp()
        {
            string sn = ServiceFixture.Register("1");
            Queue(sn, "119");
            Queue(sn, "133");
            using (Terminal terminal = new Terminal())
            {
                Assert.Equal("GetDeviceInfo", (string)terminal.Request(Request(sn))["PARAM"]["command"]);
                // The Return of GetDeviceInfo fills the terminal's machines row. edition and ip
                // are copied as they are, real_facerecord goes into record_count, and
                // real_faceregist goes into usercount.
                var deviceInfo = new { edition = "V2.1", alg_edition = "A1", ip = "10.0.0.8", real_facerecord = "120", real_faceregist = "35", sn };
                JObject reply = terminal.Request(new { COMMAND = "Return", PARAM = new { result = "success", deviceInfo } });
                DataRow machine = Db.Rows("SELECT * FROM machines WHERE machine_sn=@p0", sn).Rows[0];
                Assert.Equal("V2.1", machine["edition"]);
                Assert.Equal("10.0.0.8", machine["ip"]);
                Assert.Equal("120", machine["record_count"]);
                Assert.Equal("35", machine["usercount"]);

                Assert.Equal("GetEmployeeID", (string)reply["PARAM"]["command"]);
                object employees = new { COMMAND = "Return", PARAM = new { result = "success", ids = new[] { "K701", "K702" }, fids = new[] { "K701" } } };
                // The same employee list is sent twice. There is no reply, which the one-second
                // Receive confirms, and no duplicate rows. MachineEmp ends with two rows: hasface
                // 1 for K701, which is listed in fids, and 0 for K702.
                terminal.Send(employees);
                terminal.Send(employees);
                Assert.Null(terminal.Receive(1000));
            }
            DataTable rows = Db.Rows("SELECT Kaoqinhao, hasface FROM MachineEmp WHERE machine_sn=@p0 ORDER BY Kaoqinhao", sn);
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal(1, rows.Rows[0]["hasface"]);
            Assert.Equal(0, rows.Rows[1]["hasface"]);
        }

        [Fact]
        public void CommandsThatCannotGoOutAreClosedOrKept()
        {
            string unknown = ServiceFixture.Register("1"), noPhoto = ServiceFixture.Register("1");
            string tired = ServiceFixture.Register("1"), later = ServiceFixture.Register("1"), idle = ServiceFixture.Register("1");
            // Each of the five terminals covers one case: an unknown number 999, SetEmployee for
            // 801 with no photo, a command already handed out five times, one whose start_date is
            // tomorrow, and a terminal with nothing queued.
            int unknownId = Queue(unknown, "999"), noPhotoId = Queue(noPhoto, "105", "K801", 801);
            int tiredId = Queue(tired, "101", dealCount: 5), laterId = Queue(later, "114", start: DateTime.Now.AddDays(1));
            using (Terminal terminal = new Terminal())
            {
                // The four requests sent here get no reply. Only the tired terminal's request is
                // answered, and the final Receive confirms nothing else arrives.
                terminal.Send(Request(unknown));
                terminal.Send(Request(noPhoto));
                terminal.Send(Request(later));
                terminal.Send(Request(idle));
                JObject reply = terminal.Request(Request(tired));
                Assert.Equal("GetRecord", (string)reply["PARAM"]["command"]);
                Assert.Null(terminal.Receive(1000));
            }
            // The tired command still goes out once more as GetRecord, yet its row ends closed at
            // -1. The unknown and photo-less commands are also closed with their remarks. The
            // future command stays at opersing 0 with deal_count still NULL, so it is kept for
            // later.
            Assert.Equal(-1, Row(unknownId)["opersing"]);
            Assert.Equal("设备不支持此命令", Row(unknownId)["remark"]);
            Assert.Equal(-1, Row(noPhotoId)["opersing"]);
            Assert.Equal("无人员照片", Row(noPhotoId)["remark"]);
            Assert.Equal(-1, Row(tiredId)["opersing"]);
            Assert.Equal("多次下发，设备无响应", Row(tiredId)["remark"]);
            Assert.Equal(0, Row(laterId)["opersing"]);
            Assert.Equal(DBNull.Value, Row(laterId)["deal_count"]);
        }
    }
}
