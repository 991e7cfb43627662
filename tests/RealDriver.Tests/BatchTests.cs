/*
 * Tests the batch Siemens driver and its read planner against the in-process PLC server. Each test
 * seeds bytes straight into the server's memory and points a device at the server's port with the
 * tags under test. It runs BulkInit before Connect and BulkReadDevice, then compares each tag's
 * content and counters with the seeded value. Writes go through Write2Device and are checked in
 * the server's memory, so a test sees exactly which bytes changed. Two tests call SiemensByte
 * directly with no server, to pin the block plan and the rewriting of a DB address.
 */
using HslCommunication;
using HslCommunication.Profinet.Siemens;
using PSCommon;
using RealDriver.PLCSiemens;
using Xunit;

namespace RealDriver.Tests
{
    public class BatchTests
    {
        [Fact]
        public void Batch_driver_reads_each_tag_from_its_block_and_writes_a_value()
        {
            using Plc plc = new Plc();
            // DB1 holds two blocks, 300 bytes apart; DB2 and M one each.
            var tags = new (string Area, string Address, DataType Type, object Value, byte[] Memory)[]
            {
                ("DB", "1.0.3", DataType.BOOL, true, plc.Db(1)),
                ("DB", "1.1", DataType.BYTE, (byte)200, plc.Db(1)),
                ("DB", "1.2", DataType.SBYTE, (sbyte)-123, plc.Db(1)),
                ("DB", "1.4", DataType.INT16, (short)-12345, plc.Db(1)),
                ("DB", "1.300", DataType.UINT16, (ushort)54321, plc.Db(1)),
                ("DB", "1.302.6", DataType.BOOL, true, plc.Db(1)),
                ("DB", "1.304", DataType.DINT32, -123456789, plc.Db(1)),
                ("DB", "2.0", DataType.UDINT32, 3000000000u, plc.Db(2)),
                ("DB", "2.4", DataType.INT64, -1234567890123L, plc.Db(2)),
                ("DB", "2.12", DataType.UINT64, 12345678901234567890UL, plc.Db(2)),
                ("M", "10.1", DataType.BOOL, true, plc.M),
                ("M", "12", DataType.FLOAT32, 1.5f, plc.M),
                ("M", "16", DataType.FLOAT64, -2.25, plc.M),
            };
            List<MyTag> myTags = new List<MyTag>();
            foreach (var t in tags)
            {
                // DB addresses carry the DB number first, so it is cut off before seeding:
                // "1.302.6" seeds bit 6 of byte 302 of DB1. M addresses are used as they stand.
                Plc.Seed(t.Memory, t.Area == "DB" ? t.Address.Substring(t.Address.IndexOf('.') + 1) : t.Address, t.Value);
                // The name joins area and address, e.g. "DB1.300". This keeps names unique, which
                // matters because Device keys the tags by name.
                myTags.Add(Plc.Tag($"{t.Area}{t.Address}", t.Type, t.Area, t.Address, t.Value));
            }
            RealDriverPLCSiemensS7NetBatch driver = new RealDriverPLCSiemensS7NetBatch();

            Assert.True(driver.BulkInit(Plc.Device(new MyDevicePLCSiemensS7Net { PlcType = SiemensPLCS.S1200, Rack = 0, Slot = 1 }, plc.Port, myTags)));
            Assert.True(driver.Connect());
            Assert.True(driver.BulkReadDevice());
            for (int i = 0; i < tags.Length; i++)
            {
                // The name is part of each tuple so a failure shows which tag differs. After one
                // poll every tag must hold its seeded value, with ErrorCode 0 and GoodTimes
                // exactly 1.
                Assert.Equal((myTags[i].Name, tags[i].Value, 0, 1L), (myTags[i].Name, Plc.Content(myTags[i]), myTags[i].Value.ErrorCode, myTags[i].GoodTimes));
            }

            MyTag word = myTags[3];
            // myTags[3] is the INT16 at DB1.4, seeded as -12345. Its AddrType and AddrValue are
            // passed as they stand after BulkInit, and the write is unmasked.
            OperateResult written = driver.Write2Device(word.DataType, new OperateResult<short> { Content = 4321 }, word.AddrType, word.AddrValue, false, 0);
            Assert.True(written.IsSuccess, written.Message);
            Assert.True(driver.BulkReadDevice());
            Assert.Equal((short)4321, Plc.Content(word));
            Assert.True(driver.Close());
        }

        [Fact]
        public void Block_plan_fits_fills_exactly_and_overflows()
        {
            // Each list holds inclusive begin and end byte pairs. DB2's first two ranges span
            // 0..119, exactly 120 bytes, and form one block. Taking in 130..133 would make 134
            // bytes, so that range starts its own block, and DB3's 0..203 splits the same way.
            Dictionary<string, List<MyBeginEndPair>> ranges = new Dictionary<string, List<MyBeginEndPair>>
            {
                ["DB1"] = Ranges(0, 3, 10, 13),
                ["DB2"] = Ranges(0, 3, 116, 119, 130, 133),
                ["DB3"] = Ranges(0, 3, 200, 203),
                // A shorter range after a longer one: the block reaches the longer one's end.
                ["DB4"] = Ranges(10, 13, 11, 12),
                ["DB5"] = Ranges(0, 7, 1, 1, 200, 203),
            };

            List<MyReadPair> plan = SiemensByte.GetAllReadList(ranges);

            // The plan is compared as "area begin count" strings, so the order of blocks is
            // checked along with their bounds. DB1's 0..13 gives a count of 14.
            Assert.Equal(new[] { "DB1 0 14", "DB2 0 120", "DB2 130 4", "DB3 0 4", "DB3 200 4", "DB4 10 4", "DB5 0 8", "DB5 200 4" }, plan.Select(p => $"{p.addrType} {p.begin_addrValue} {p.count}"));
        }

        [Fact]
        public void DB_address_moves_its_number_into_the_area()
        {
            Dictionary<string, List<MyBeginEndPair>> ranges = new Dictionary<string, List<MyBeginEndPair>>();
            // AddAddress moves the DB number into AddrType ("DB" with "11.0.1" becomes "DB11" with
            // "0.1"). A BOOL at bit 1 spans byte 0 only, and ranges gains the single key "DB11".
            MyTag tag = new MyTag { AddrType = "DB", AddrValue = "11.0.1", DataType = DataType.BOOL };

            SiemensByte.AddAddress(ranges, tag);

            Assert.Equal(("DB11", "0.1", 0, 0, 1), (tag.AddrType, tag.AddrValue, tag.begin_dbb, tag.end_dbb, tag.end_dbx));
            Assert.Equal(new[] { "DB11" }, ranges.Keys);
        }

        [Fact]
        public void Unsupported_area_is_logged_and_never_read()
        {
            using Plc plc = new Plc();
            // Area C is not supported. The M tag beside it shows that the rest of the device still
            // polls.
            MyTag counter = Plc.Tag("counter", DataType.INT16, "C", "4", (short)0);
            MyTag word = Plc.Tag("word", DataType.INT16, "M", "4", (short)0);
            RealDriverPLCSiemensS7NetBatch driver = new RealDriverPLCSiemensS7NetBatch();

            string log = Plc.Console(() => driver.BulkInit(Plc.Device(new MyDevicePLCSiemensS7Net(), plc.Port, new[] { counter, word })));

            Assert.Contains("不支持的PLC地址类型 C", log);
            // The poll succeeds with the C tag present. The C tag's good and bad counts both stay
            // 0, yet its ErrorCode is not 0.
            Assert.True(driver.BulkReadDevice());
            Assert.Equal((0L, 0L), (counter.GoodTimes, counter.BadTimes));
            Assert.NotEqual(0, counter.Value.ErrorCode);
        }

        [Fact]
        public void Write_of_a_value_of_another_type_returns_null()
        {
            RealDriverPLCSiemensS7NetBatch driver = new RealDriverPLCSiemensS7NetBatch();

            // An INT16 write given an OperateResult<int> yields null rather than a failed result.
            // This runs with no BulkInit and no PLC, so callers must handle null as well as
            // IsSuccess.
            Assert.Null(driver.Write2Device(DataType.INT16, new OperateResult<int> { Content = 5 }, "DB1", "4", false, 0));
        }

        [Fact]
        public void Masked_write_changes_only_the_bits_under_the_mask()
        {
            using Plc plc = new Plc();
            Plc.Seed(plc.Db(1), "4", (short)0x1234);
            Plc.Seed(plc.Db(1), "8", 0x12345678);
            Plc.Seed(plc.Db(1), "12", 0x12345678u);
            Plc.Seed(plc.Db(1), "16", 0x1234567812345678L);
            Plc.Seed(plc.Db(1), "24", 0x1234567812345678UL);
            RealDriverPLCSiemensS7NetBatch driver = Writer(plc);

            // With mask 0x00F0, the value 5 lands under the mask and the other bits keep their
            // seeded state. 0x1234 becomes (0x1234 & ~0xF0) | 0x50 = 0x1254, and 0x12345678
            // becomes 0x12345658.
            Assert.True(driver.Write2Device(DataType.INT16, new OperateResult<short> { Content = 5 }, "DB1", "4", true, 0x00F0).IsSuccess);
            Assert.True(driver.Write2Device(DataType.DINT32, new OperateResult<int> { Content = 5 }, "DB1", "8", true, 0x00F0).IsSuccess);
            Assert.True(driver.Write2Device(DataType.UDINT32, new OperateResult<uint> { Content = 5 }, "DB1", "12", true, 0x00F0).IsSuccess);
            Assert.True(driver.Write2Device(DataType.INT64, new OperateResult<long> { Content = 5 }, "DB1", "16", true, 0x00F0).IsSuccess);
            Assert.True(driver.Write2Device(DataType.UINT64, new OperateResult<ulong> { Content = 5 }, "DB1", "24", true, 0x00F0).IsSuccess);

            // Bytes 6 and 7 lie between the INT16 and the DINT and must stay 0. Each wider type
            // shows the same 0x78 to 0x58 change in its lowest byte.
            Assert.Equal(new byte[] { 0x12, 0x54, 0x00, 0x00, 0x12, 0x34, 0x56, 0x58, 0x12, 0x34, 0x56, 0x58 }, plc.Db(1).Skip(4).Take(12));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78, 0x12, 0x34, 0x56, 0x58 }, plc.Db(1).Skip(16).Take(8));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78, 0x12, 0x34, 0x56, 0x58 }, plc.Db(1).Skip(24).Take(8));

            // The PLC restarts under the open connection: the read fails, and nothing is written.
            int port = plc.Port;
            plc.Dispose();
            using Plc restarted = new Plc(port);
            // The restarted server starts from zeroed memory. Seeding 0x1234 again lets the last
            // check tell a skipped write from a write of zero.
            Plc.Seed(restarted.Db(1), "4", (short)0x1234);
            Assert.False(driver.Write2Device(DataType.INT16, new OperateResult<short> { Content = 5 }, "DB1", "4", true, 0x00F0).IsSuccess);
            Assert.Equal(new byte[] { 0x12, 0x34 }, restarted.Db(1).Skip(4).Take(2));
        }

        [Fact]
        public void Byte_write_changes_that_byte_alone()
        {
            using Plc plc = new Plc();
            // Byte 2 neighbours the target byte, so any write wider than one byte would overwrite
            // 0x77.
            plc.Db(1)[2] = 0x77;

            Assert.True(Writer(plc).Write2Device(DataType.BYTE, new OperateResult<byte> { Content = 5 }, "DB1", "1", false, 0).IsSuccess);

            Assert.Equal(new byte[] { 5, 0x77 }, plc.Db(1).Skip(1).Take(2));
        }

        /// <summary>A Batch driver with no tags, set up for the stand-in; its first write connects.</summary>
        private static RealDriverPLCSiemensS7NetBatch Writer(Plc plc)
        {
            RealDriverPLCSiemensS7NetBatch driver = new RealDriverPLCSiemensS7NetBatch();
            driver.BulkInit(Plc.Device(new MyDevicePLCSiemensS7Net(), plc.Port, new MyTag[0]));
            return driver;
        }

        private static List<MyBeginEndPair> Ranges(params int[] beginEnd)
        {
            // The numbers come as begin, end pairs, both inclusive, one MyBeginEndPair per pair.
            return beginEnd.Chunk(2).Select(p => new MyBeginEndPair { begin_addrValue = p[0], end_addrValue = p[1] }).ToList();
        }
    }
}
