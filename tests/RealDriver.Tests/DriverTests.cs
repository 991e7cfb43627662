/*
 * Polls the three single-connection Siemens drivers against the in-process PLC server. Each driver
 * reads one seeded value of every data type, and every tag must show one good poll. Connect's
 * console output is captured to check the TSAPs the server logged for the connection request. The
 * drivers' own test routines are run against a server on port 102 to read MW100. A driver pointed
 * at a port where nothing listens must fail both its connect and its poll.
 */
using System.Net;
using System.Net.Sockets;
using HslCommunication.Profinet.Siemens;
using PSCommon;
using RealDriver.PLC.AB;
using RealDriver.PLC.Siemens;
using Xunit;

namespace RealDriver.Tests
{
    public class DriverTests
    {
        // Address (after the area), data type and the value put into the PLC, one per data type.
        private static readonly (string Address, DataType Type, object Value)[] EveryType =
        {
            ("0.3", DataType.BOOL, true),
            ("1", DataType.BYTE, (byte)200),
            ("2", DataType.SBYTE, (sbyte)-123),
            ("4", DataType.INT16, (short)-12345),
            ("6", DataType.UINT16, (ushort)54321),
            ("8", DataType.DINT32, -123456789),
            ("12", DataType.UDINT32, 3000000000u),
            ("16", DataType.INT64, -1234567890123L),
            ("24", DataType.UINT64, 12345678901234567890UL),
            ("32", DataType.FLOAT32, 1.5f),
            ("36", DataType.FLOAT64, -2.25),
            ("44", DataType.STRING, "Hello"),
        };

        [Theory]
        [InlineData("S7Net", "local TSAP 0x0100, remote TSAP 0x0101")]
        [InlineData("S7Net200", "local TSAP 0x4D57, remote TSAP 0x4D57")]
        [InlineData("S7Net200Smart", "local TSAP 0x0100, remote TSAP 0x0101")]
        public void Driver_polls_every_data_type(string kind, string tsaps)
        {
            using Plc plc = new Plc();
            // The rack and slot driver reads DB1, the S7-200 one V memory (DB1 too), the Smart one M.
            string area = kind == "S7Net" ? "DB1." : kind == "S7Net200" ? "V" : "M";
            // The Smart driver reads M and the other two read DB1, so the values are seeded into
            // that memory.
            byte[] memory = kind == "S7Net200Smart" ? plc.M : plc.Db(1);
            // Tags keep AddrType empty and put the whole address in AddrValue, e.g. "DB1.4", "V4"
            // or "M4".
            List<MyTag> tags = EveryType.Select(t => Plc.Tag(t.Type.ToString(), t.Type, "", area + t.Address, t.Value)).ToList();
            foreach (var t in EveryType)
            {
                // A text is kept behind its length; the rack and slot PLC puts its maximum length first.
                Plc.Seed(memory, t.Address, t.Value is string text ? (kind == "S7Net" ? "\x14" : "") + (char)text.Length + text : t.Value);
            }
            (RealDriverBase driver, MyDevice device) = kind switch
            {
                "S7Net" => ((RealDriverBase)new RealDriverPLCSiemensS7Net(), (MyDevice)new MyDevicePLCSiemensS7Net { PlcType = SiemensPLCS.S1200, Rack = 0, Slot = 1 }),
                "S7Net200" => (new RealDriverPLCSiemensS7Net200(), new MyDevicePLCSiemensS7Net200 { PlcType = SiemensPLCS.S200, LocalTSAP = 0x4D57, DestTSAP = 0x4D57 }),
                _ => (new RealDriverPLCSiemensS7Net200Smart(), new MyDevicePLCSiemensS7Net200Smart { PlcType = SiemensPLCS.S200Smart }),
            };

            Assert.True(driver.BulkInit(Plc.Device(device, plc.Port, tags)));
            // The server writes the TSAPs of each connection request to the console, so capturing
            // Connect shows which TSAPs this driver's device settings produce.
            Assert.Contains(tsaps, Plc.Console(() => Assert.True(driver.Connect())));
            Assert.True(driver.BulkReadDevice());
            Assert.True(driver.Close());

            for (int i = 0; i < tags.Count; i++)
            {
                Assert.Equal((tags[i].Name, EveryType[i].Value, 0, 1L), (tags[i].Name, Plc.Content(tags[i]), tags[i].Value.ErrorCode, tags[i].GoodTimes));
            }
        }

        [Fact]
        public void Connection_checks_log_MW100()
        {
            using Plc plc = new Plc(102);
            // The test routines are given no port, so the server is bound to 102. MW100 is seeded
            // as -1234 for each routine to read back.
            Plc.Seed(plc.M, "100", (short)-1234);

            string s7Net = Plc.Console(RealDriverPLCSiemensS7NetTest.test);
            string s7Net200 = Plc.Console(RealDriverPLCSiemensS7Net200Test.test);
            string s7Net200Smart = Plc.Console(RealDriverPLCSiemensS7Net200SmartTest.test);

            Assert.Contains("local TSAP 0x0100, remote TSAP 0x0100", s7Net);
            Assert.Contains("local TSAP 0x4D57, remote TSAP 0x4D57", s7Net200);
            Assert.Contains("local TSAP 0x0100, remote TSAP 0x0101", s7Net200Smart);
            Assert.All(new[] { s7Net, s7Net200, s7Net200Smart }, log => Assert.Contains("Read [MW100] Success, Value: -1234", log));
        }

        [Fact]
        public void Connect_to_nothing_fails_and_the_poll_counts_a_bad_read()
        {
            // Binding port 0 and stopping at once yields a port with nothing listening, so the
            // connection is refused.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            MyTag tag = Plc.Tag("word", DataType.INT16, "", "MW0", (short)0);
            RealDriverPLCSiemensS7Net driver = new RealDriverPLCSiemensS7Net();
            driver.BulkInit(Plc.Device(new MyDevicePLCSiemensS7Net { PlcType = SiemensPLCS.S1200 }, port, new[] { tag }));

            Assert.False(driver.Connect());
            Assert.False(driver.BulkReadDevice());
            // A poll without a connection sets ErrorCode to -1 and counts one bad read and no good
            // one.
            Assert.Equal((-1, 0L, 1L), (tag.Value.ErrorCode, tag.GoodTimes, tag.BadTimes));
        }
    }
}
