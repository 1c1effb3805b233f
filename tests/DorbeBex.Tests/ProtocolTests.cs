/*
 * Talks to the service over its sockets the way a terminal does. It covers the TCP AKE exchange,
 * UDP heartbeats and a reset connection. It then checks the terminal list that cache builds for
 * each mode, and the columns IniSql adds to a database. Mode changes go through
 * ServiceFixture.Mode, which also drops the cached list. A test that leaves mode 1 restores it in
 * finally, because the other tests assume mode 1.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Sockets;
using DorbeBex.Model;
using DorbeBex.BLL;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorbeBex.Tests
{
    /// <summary>The terminal protocol, sent from sockets as a terminal sends them.</summary>
    [Collection("service")]
    public class ProtocolTests
    {
        private readonly ServiceFixture fixture;

        public ProtocolTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void AkeIsAnsweredWithoutEncryption()
        {
            using (Terminal terminal = new Terminal())
            {
                // AKE is answered in plain JSON even for an sn that was never registered.
                JObject reply = terminal.Request(new { COMMAND = "AKE", PARAM = new { sn = "any" } });
                Assert.Equal("AKE", (string)reply["RETURN"]);
                Assert.Equal("success", (string)reply["PARAM"]["result"]);
                Assert.Equal("SetEmployee", (string)reply["PARAM"]["command"]);
            }
        }

        [Fact]
        public void HeartbeatIsAnsweredForARegisteredTerminalOnly()
        {
            string sn = ServiceFixture.Register("1");
            JObject reply = JObject.Parse(ServiceFixture.Heartbeat(sn));
            Assert.Equal("DevStatus", (string)reply["RETURN"]);
            Assert.Equal("PostRequest", (string)reply["PARAM"]["command"]);

            string stranger = ServiceFixture.NewSn();
            // An unknown sn gets no reply within 1.5 seconds, but it is written once to
            // Machines_sn.
            Assert.Null(ServiceFixture.Heartbeat(stranger, 1500));
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM Machines_sn WHERE machine_sn=@p0", stranger)));
        }
    
        [Fact]
        public void AResetConnectionIsClosedAndLogged()
        {
            ServiceFixture.Mode("1");
            const string logged = "SELECT count(*) FROM SysLog WHERE Message LIKE '%TcpServer.ExceptionCaught%'";
            int before = Convert.ToInt32(Db.Scalar(logged));
            Terminal terminal = new Terminal();
            // A linger timeout of zero makes Close reset the connection instead of shutting it
            // down normally. The loop keeps flushing the log queue until a SysLog row mentioning
            // TcpServer.ExceptionCaught appears, failing after Until's ten seconds.
            terminal.Client.Client.LingerState = new LingerOption(true, 0);
            terminal.Client.Client.Close();
            Assert.True(ServiceFixture.Until(() =>
            {
                fixture.Server.timerLineLogManage.TheTimeoutWriteSysLog(null, null);
                return Convert.ToInt32(Db.Scalar(logged)) > before;
            }));
        }

        [Fact]
        public void TerminalListFollowsTheMode()
        {
            string one = ServiceFixture.Register("1", devTypeUse: "5", inout: 2);
            // A door device in wmMjDevice is found by its MachineNumber 880001 and reports
            // wmMjDevice as FromTable.
            Db.Exec("INSERT INTO wmMjDevice (Area_bh, DeviceName, devType, MachineNumber, MachineAlias) VALUES ('3', @p0, 1, 880001, @p0)", "门禁");
            LTPCache mac = cache.GetCache(one);
            // In mode 1 the terminal reads from the site database, and inout 2 comes back as 0.
            Assert.Equal(new[] { "DorbeBex", "[DorbeBex].dbo.", "5", "0" }, new[] { mac.DBName, mac.DBName1, mac.devTypeUse, mac.inout.ToString() });
            Assert.Equal("wmMjDevice", cache.GetCache("880001").FromTable);

            // In mode 2 the list reads from C2 with customer code E002, and inout 1 and InSchool 1
            // come back as 0. In mode 3, inout 2 and InSchool 1 are kept as they are.
            mac = cache.GetCache(ServiceFixture.Register("2", inout: 1, inSchool: 1, db: "C2"));
            Assert.Equal(new[] { "C2", "[C2].dbo.", "E002", "0", "0" }, new[] { mac.DBName, mac.DBName1, mac.CustomCode, mac.inout.ToString(), mac.InSchool.ToString() });

            mac = cache.GetCache(ServiceFixture.Register("3", inout: 2, inSchool: 1));
            Assert.Equal(new[] { "C1", "E001", "2", "1" }, new[] { mac.DBName, mac.CustomCode, mac.inout.ToString(), mac.InSchool.ToString() });

            mac = cache.GetCache(ServiceFixture.Register("4", inout: 2, area: "15"));
            // In mode 4, Area 15 becomes DeptID 15.
            Assert.Equal(new[] { "DorbeBex", "15", "2" }, new[] { mac.DBName, mac.DeptID.ToString(), mac.inout.ToString() });

            // Mode 0 has no terminal list: no terminal is known, and the look-up does not fail.
            ServiceFixture.Mode("0");
            try
            {
                Assert.Null(cache.GetCache(one));
            }
            finally
            {
                ServiceFixture.Mode("1");
            }
        }

        [Fact]
        public void IniSqlAddsTheMissingColumnsOfADatabase()
        {
            const string hasface = "SELECT count(*) FROM [C3].dbo.syscolumns WHERE id=(SELECT id FROM [C3].dbo.sysobjects WHERE name='MachineEmp') AND name='hasface'";
            // This row exists before the column does, so it shows what IniSql gives old rows:
            // hasface -1.
            Db.Exec("INSERT INTO [C3].dbo.MachineEmp (machine_sn, Kaoqinhao) VALUES ('SN0', 'K0')");
            Assert.Equal(0, Convert.ToInt32(Db.Scalar(hasface)));
            // Looking up a mode 2 terminal on C3 triggers the upgrade. The explicit IniSql call
            // afterwards finds the column already there and leaves the count at 1.
            Assert.NotNull(cache.GetCache(ServiceFixture.Register("2", db: "C3")));
            Assert.Equal(1, Convert.ToInt32(Db.Scalar(hasface)));
            Assert.Equal(-1, Db.Scalar("SELECT hasface FROM [C3].dbo.MachineEmp WHERE Kaoqinhao='K0'"));
            cache.IniSql("C3", "2");
            Assert.Equal(1, Convert.ToInt32(Db.Scalar(hasface)));
        }
    }
}
