using System;
using System.Data;
using System.IO;
using DorbeBex.BLL;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorbeBex.Tests
{
    /// <summary>Jobs 4 to 9 of the terminal protocol, sent from sockets as a terminal sends them.</summary>
    [Collection("service")]
    public class ProtocolTests
    {
        [Fact]
        public void AkeIsAnsweredWithoutEncryption()
        {
            using (Terminal terminal = new Terminal())
            {
                JObject reply = terminal.Request(new { COMMAND = "AKE", PARAM = new { sn = "any" } });
                Assert.Equal("success", (string)reply["result"]);
                Assert.Equal("SetEmployee", (string)reply["command"]);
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
            Assert.Null(ServiceFixture.Heartbeat(stranger, 1500));
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("SELECT count(*) FROM Machines_sn WHERE machine_sn=@p0", stranger)));
        }
    }
}
