/*
 * Turns a device's tag list into a few contiguous byte reads on a Siemens PLC, decodes each tag
 * from the returned buffers, and performs single-tag writes with optional bit masking. Setup runs
 * once, in a fixed order. GetAllAddrTypeDict rewrites each tag's address and gathers its byte
 * range per address type, GetAllReadList merges the sorted ranges into blocks of at most
 * OneBulkMaxBytes bytes, and FillAllReadList attaches to each block the tags lying wholly inside
 * it. Each poll then calls BulkRead, which reads every block and hands each tag to
 * GetValueFromBuffer with the block's first byte as offset. The tags are the shared state: the
 * AddrType, begin_dbb, end_dbb and end_dbx set during setup drive both block matching and
 * decoding, and all PLC access goes through the RealDriverBase passed in.
 */
using HslCommunication;
using Newtonsoft.Json;
using PSCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RealDriver.PLCSiemens
{
    public class SiemensByte
    {
        // 单次读取最大的字节数
        public static int OneBulkMaxBytes = 120;

        // 解析出DBX 起始的 DBB 地址
        public static void GetBeginEndDbb(DataType DataType, int start_dbb, out int begin_dbb, out int end_dbb)
        {
            int B = 0;
            int E = 0;
            // The result is an inclusive byte range: FLOAT32 at byte 10 gives 10..13, INT16 gives
            // 10..11, and BOOL, BYTE and SBYTE stay on 10. STRING and any unlisted type fall
            // through to 0..0 whatever start_dbb is.
            switch (DataType)
            {
                case DataType.BOOL:
                case DataType.BYTE:
                case DataType.SBYTE:
                    B = start_dbb;
                    E = start_dbb;
                    break;
                case DataType.INT16:
                case DataType.UINT16:
                    B = start_dbb;
                    E = start_dbb + 1;
                    break;
                case DataType.DINT32:
                case DataType.UDINT32:
                case DataType.FLOAT32:
                    B = start_dbb;
                    E = start_dbb + 3;
                    break;
                case DataType.INT64:
                case DataType.UINT64:
                case DataType.FLOAT64:
                    B = start_dbb;
                    E = start_dbb + 7;
                    break;
                case DataType.STRING:
                    break;
                default:
                    break;
            }
            begin_dbb = B;
            end_dbb = E;
        }

        /// <summary>
        /// Registers one tag: it stores the tag's inclusive byte range (and bit number when given)
        /// on the tag and appends the same range under its address-type key. DB tags are rewritten
        /// in place, so this must run once per tag; a second pass over AddrType "DB11" and
        /// AddrValue "0.1" would read it as DB 0, byte 1. A parse failure in the block or byte
        /// number, including numbers above 65535, is logged and leaves the tag unregistered.
        /// </summary>
        public static void AddAddress(Dictionary<string, List<MyBeginEndPair>> AllAddrTypeDict, MyTag myTag)
        {
            try
            {
                // This is checked before the m/i/q/v branch: any type text containing "db" in any
                // case counts as a data block, with AddrValue shaped block.byte[.bit].
                if (myTag.AddrType.ToLower().Contains("db"))
                {
                    string[] parts = myTag.AddrValue.Split('.');
                    // With fewer than two parts, the tag is skipped without a log entry.
                    if (parts.Count() >= 2)
                    {
                        int DBStart = UInt16.Parse(parts[0]);
                        int start_addr = UInt16.Parse(parts[1]);
                        // The key carries the block number, so each data block is grouped and read
                        // separately: AddrValue "11.4" gives key "DB11".
                        string AddrType = $"DB{DBStart}";

                        if (!AllAddrTypeDict.ContainsKey(AddrType))
                        {
                            var tlist = new List<MyBeginEndPair>();
                            AllAddrTypeDict.Add(AddrType, tlist);
                        }
                        // myTag 修改地址类型
                        myTag.AddrType = AddrType;

                        // myTag 修改 地址
                        myTag.AddrValue = ReplaceFirst(myTag.AddrValue, $"{parts[0]}.", "");

                        int Begin_dbb;
                        int End_dbb;
                        // For an INT16 at byte 4 this gives begin_dbb 4 and end_dbb 5.
                        GetBeginEndDbb(myTag.DataType, start_addr, out Begin_dbb, out End_dbb);
                        myTag.begin_dbb = Begin_dbb;
                        myTag.end_dbb = End_dbb;

                        var pair = new MyBeginEndPair();
                        pair.begin_addrValue = Begin_dbb;
                        pair.end_addrValue = End_dbb;

                        AllAddrTypeDict[AddrType].Add(pair);
                        // A third part is the bit number used when decoding BOOL. It is parsed
                        // after the range was recorded, so a bad bit part is logged while the
                        // range stays registered.
                        if (parts.Count() == 3)
                        {
                            myTag.end_dbx = UInt16.Parse(parts[2]);
                        }

                    }
                }

                else if (myTag.AddrType.ToLower().Contains("m") || myTag.AddrType.ToLower().Contains("i") || myTag.AddrType.ToLower().Contains("q") || myTag.AddrType.ToLower().Contains("v"))
                {
                    string[] parts = myTag.AddrValue.Split('.');
                    if (parts.Count() >= 1)
                    {
                        string AddrType = myTag.AddrType;
                        int start_addr = UInt16.Parse(parts[0]);

                        if (!AllAddrTypeDict.ContainsKey(AddrType))
                        {
                            var tlist = new List<MyBeginEndPair>();
                            AllAddrTypeDict.Add(AddrType, tlist);
                        }

                        int Begin_dbb;
                        int End_dbb;
                        GetBeginEndDbb(myTag.DataType, start_addr, out Begin_dbb, out End_dbb);

                        myTag.begin_dbb = Begin_dbb;
                        myTag.end_dbb = End_dbb;

                        var pair = new MyBeginEndPair();
                        pair.begin_addrValue = Begin_dbb;
                        pair.end_addrValue = End_dbb;

                        AllAddrTypeDict[AddrType].Add(pair);
                        if (parts.Count() == 2)
                        {
                            myTag.end_dbx = UInt16.Parse(parts[1]);
                        }
                    }
                }
                else
                {
                    // A tag of this kind gets no range, and since no key can equal its type text,
                    // it is never placed in a read block.
                    MyLogger.Error($"不支持的PLC地址类型 {myTag.AddrType}");
                }
            }
            catch (Exception ex)
            {
                MyLogger.Error($"AddAddress {myTag.AddrType} {myTag.AddrValue} {ex.Message}");
            }
        }


        /// <summary>
        /// Replaces only the first occurrence and returns text unchanged when search is absent:
        /// ("1.1.1", "1.", "") gives "1.1".
        /// </summary>
        public static string ReplaceFirst(string text, string search, string replace)
        {
            int pos = text.IndexOf(search);
            if (pos < 0)
            {
                return text;
            }
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }

        // 获取所有的地址类型字典
        public static Dictionary<string, List<MyBeginEndPair>>? GetAllAddrTypeDict(MyDevice device)
        {
            // "PLC1.Black_Channel.Backlight1": "DB11.0.1",
            var AllAddrTypeDict = new Dictionary<string, List<MyBeginEndPair>>();

            // Returns null rather than an empty dictionary when the device has no groups; groups
            // without a tag list are skipped.
            if (device.GroupList == null) return null;

            // 遍历该设备下的所有组的所有标签，然后将字符串地址转成 dbb 的起始 end 地址对
            foreach (var mygroup in device.GroupList.Values)
            {
                if (mygroup.TagList != null)
                {
                    foreach (var mytag in mygroup.TagList.Values)
                    {
                        // Mutates the tag, and both FillAllReadList and GetValueFromBuffer later
                        // depend on that.
                        AddAddress(AllAddrTypeDict, mytag);

                    }
                }
            }

            // 将 AllAddrTypeDict 中所有的地址按照 begin 的顺序 排序
            foreach (var keyValuePair in AllAddrTypeDict)
            {
                // GetAllReadList walks each list front to back and relies on ascending begin
                // values. Equal begins have no guaranteed order, since List.Sort is not stable.
                keyValuePair.Value.Sort(delegate (MyBeginEndPair x, MyBeginEndPair y)
                {
                    return x.begin_addrValue.CompareTo(y.begin_addrValue);
                });
                MyLogger.Debug($"{keyValuePair.ToJsonString(Newtonsoft.Json.Formatting.Indented)}");
            }

            return AllAddrTypeDict;
        }

        // 获取所有的 读取对
        public static List<MyReadPair>? GetAllReadList(Dictionary<string, List<MyBeginEndPair>> AllAddrTypeDict)
        {
            // This is a greedy merge per address type: ranges join an open block starting at
            // FirstBegin until the next one would make it longer than OneBulkMaxBytes, and byte
            // gaps between tags are read too. With limit 120 and ranges 0..3, 100..107, 116..119
            // and 130..131, the counts run 4, 108 and then exactly 120, which closes block (0,
            // 120); 130..131 then ends as block (130, 2). With 0..3 and 118..121 instead, 122
            // exceeds the limit, so (0, 4) is closed and 118..121 opens (118, 4).
            List<MyReadPair> AllReadList = new List<MyReadPair>();

            foreach (var ListPair in AllAddrTypeDict)
            {
                string AddrType = ListPair.Key;
                List<MyBeginEndPair> BeginEndList = ListPair.Value;
                // Index 0 always exists, because AddAddress creates a key only together with its
                // first range.
                int FirstBegin = BeginEndList[0].begin_addrValue;
                // The furthest end of the ranges taken into the open block; a shorter range may
                // sort after a longer one.
                int BlockEnd = FirstBegin;
                int tNeedReadCount = 0;
                int Total = BeginEndList.Count;
                // Set when a branch closes a block and cleared by the under-limit branch, so after
                // the loop it tells whether an open block is still waiting to be added.
                bool HaveADDBulk = false;

                for (int i = 0; i < Total;)
                {
                    // This is the byte span the block would have if range i joined it, measured
                    // from FirstBegin to the furthest end.
                    tNeedReadCount = Math.Max(BlockEnd, BeginEndList[i].end_addrValue) - FirstBegin + 1;
                    // 单次连续读取字节数量 小于允许最大字节数
                    if (tNeedReadCount < SiemensByte.OneBulkMaxBytes)
                    {
                        HaveADDBulk = false;
                        BlockEnd = FirstBegin + tNeedReadCount - 1;
                        // 啥都不用干
                        i++;
                        continue;
                    }


                    // 如果tNeedReadCount = OneBulkMaxBytes
                    else if (tNeedReadCount == SiemensByte.OneBulkMaxBytes)
                    {
                        // 那就直接添加一对，且更新FirstBegin
                        MyReadPair newPair = new MyReadPair();
                        newPair.TagList = new List<MyTag>();
                        newPair.addrType = AddrType;
                        newPair.begin_addrValue = FirstBegin;
                        // Range i fits exactly and is included, so under the default limit the
                        // block spans FirstBegin..FirstBegin+119.
                        newPair.count = tNeedReadCount;

                        AllReadList.Add(newPair);
                        HaveADDBulk = true;

                        // 已到最后一个地址则退出
                        if (i >= Total - 1)
                        {
                            break;
                        }
                        else
                        {
                            // The following range opens the next block and i steps onto it, so the
                            // next pass measures that range from its own begin.
                            FirstBegin = BeginEndList[i + 1].begin_addrValue;
                            BlockEnd = FirstBegin;
                            i++;
                        }
                    }

                    // 如果tNeedReadCount > OneBulkMaxBytes
                    else if (tNeedReadCount > SiemensByte.OneBulkMaxBytes)
                    {
                        // 发送当前的 FirstBegin， i-1 到 FirstBegin
                        MyReadPair newPair = new MyReadPair();
                        newPair.TagList = new List<MyTag>();
                        newPair.addrType = AddrType;
                        newPair.begin_addrValue = FirstBegin;
                        // The block closes at the furthest end of the ranges before i and leaves
                        // out range i, which opens the next block.
                        newPair.count = (BlockEnd - FirstBegin + 1);

                        AllReadList.Add(newPair);
                        HaveADDBulk = true;

                        // 更新 FirstBegin
                        FirstBegin = BeginEndList[i].begin_addrValue;
                        // i is not advanced, so the next pass re-measures range i against the new
                        // block; it fits there because no single range exceeds 8 bytes.
                        BlockEnd = FirstBegin;
                    }
                }

                // This is reached when the loop ended on the under-limit branch; tNeedReadCount
                // then still equals the open block's length, BlockEnd - FirstBegin + 1.
                if (!HaveADDBulk)
                {
                    MyReadPair newPair = new MyReadPair();
                    newPair.TagList = new List<MyTag>();
                    newPair.addrType = AddrType;
                    newPair.begin_addrValue = FirstBegin;
                    newPair.count = tNeedReadCount;

                    AllReadList.Add(newPair);
                }
            }
            MyLogger.Debug($"{AllReadList.ToJsonString(Newtonsoft.Json.Formatting.Indented)}");

            return AllReadList;
        }

        /// <summary>
        /// Attaches each tag to every block of its address type that wholly contains its range,
        /// matching on the AddrType rewritten by AddAddress (such as "DB11", not the configured
        /// text). GetAllReadList never splits a range across blocks, so each registered tag lands
        /// in a block. STRING tags, registered as 0..0, pull the first block of their type to byte
        /// 0 and join it.
        /// </summary>
        public static void FillAllReadList(List<MyReadPair> AllReadList, MyDevice device)
        {
            foreach (var readpair in AllReadList)
            {
                string AddrType = readpair.addrType;
                int FirstBegin = readpair.begin_addrValue;
                int Count = readpair.count;
                // LastEnd is inclusive: block (100, 8) covers bytes 100..107.
                int LastEnd = FirstBegin + Count - 1;
                var TagList = readpair.TagList;

                // A device without groups ends the whole method here, before any block is filled.
                if (device.GroupList == null) return;
                // 遍历该设备下的所有组的所有标签，然后将符合该 AddrType 且 FirstBegin <= begin_dbb, end_dbb <= LastEnd 的 tag 加入到 TagList
                foreach (var mygroup in device.GroupList.Values)
                {
                    if (mygroup.TagList != null)
                    {
                        foreach (var mytag in mygroup.TagList.Values)
                        {
                            if (mytag.AddrType == AddrType
                                && mytag.begin_dbb >= FirstBegin
                                && mytag.end_dbb <= LastEnd)
                            {
                                TagList.Add(mytag);
                            }
                        }
                    }
                }
            }
            MyLogger.Debug($"{AllReadList.ToJsonString(Newtonsoft.Json.Formatting.Indented)}");

        }

        /// <summary>
        /// Decodes one tag from a block buffer into the tag's existing Value object. offset is the
        /// block's first byte, so Start is the tag's index in the buffer: a block read from byte
        /// 100 and an INT16 at 104..105 give Start 4. Value must already be an OperateResult of the
        /// type matching DataType, since each case reaches it through an as cast. ErrorCode is
        /// copied from the read result, and STRING tags are left untouched.
        /// </summary>
        public static void GetValueFromBuffer(MyTag myTag, HslCommunication.OperateResult<byte[]> operateResult, int offset, RealDriverBase RealDriver)
        {
            int Start = myTag.begin_dbb - offset;
            int end_dbx = myTag.end_dbx;

            // The address text is used only by the DINT32 debug log line.
            var ptrTag = RealDriver.BuildPLCAddress<string>(myTag.AddrType, myTag.AddrValue);

            switch (myTag.DataType)
            {
                case DataType.BOOL:
                    {
                        OperateResult<bool> resultvalue = myTag.Value as OperateResult<bool>;
                        // The index passed is Start*8 + end_dbx: a BOOL at 10.3 in a block
                        // starting at byte 0 gives 83.
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransBool(operateResult.Content, (Start * 8) + end_dbx);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;
                case DataType.BYTE:
                    {
                        OperateResult<byte> resultvalue = myTag.Value as OperateResult<byte>;
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransByte(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;
                case DataType.SBYTE:
                    {
                        OperateResult<sbyte> resultvalue = myTag.Value as OperateResult<sbyte>;
                        // The byte is reinterpreted as signed, so 0xFF becomes -1.
                        resultvalue.Content = (sbyte)RealDriver.InnerDriverBase.ByteTransform.TransByte(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;

                case DataType.INT16:
                    {
                        OperateResult<Int16> resultvalue = myTag.Value as OperateResult<Int16>;
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransInt16(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;
                case DataType.UINT16:
                    {

                        OperateResult<UInt16> resultvalue = myTag.Value as OperateResult<UInt16>;
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransUInt16(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;

                case DataType.DINT32:
                    {
                        OperateResult<Int32> resultvalue = myTag.Value as OperateResult<Int32>;
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransInt32(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                        MyLogger.Debug($"{myTag.Name}-{ptrTag}-{myTag.DataType}:{resultvalue.Content}");
                    }
                    break;
                case DataType.UDINT32:
                    {
                        OperateResult<UInt32> resultvalue = myTag.Value as OperateResult<UInt32>;
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransUInt32(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;

                case DataType.INT64:
                    {
                        OperateResult<Int64> resultvalue = myTag.Value as OperateResult<Int64>;
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransInt64(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;
                case DataType.UINT64:
                    {
                        OperateResult<UInt64> resultvalue = myTag.Value as OperateResult<UInt64>;
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransUInt64(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;

                case DataType.FLOAT32:
                    {
                        OperateResult<float> resultvalue = myTag.Value as OperateResult<float>;
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransSingle(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;
                case DataType.FLOAT64:
                    {
                        OperateResult<double> resultvalue = myTag.Value as OperateResult<double>;
                        resultvalue.Content = RealDriver.InnerDriverBase.ByteTransform.TransDouble(operateResult.Content, Start);
                        resultvalue.ErrorCode = operateResult.ErrorCode;
                    }
                    break;
                case DataType.STRING:
                    break;
            }
        }

        /// <summary>
        /// Issues one Read per block, in list order, for count bytes from the block's first byte,
        /// using a driver-built address such as "DB11.100" or "M0". On success every tag of the
        /// block is decoded and stamped with one shared local timestamp taken right after the read.
        /// On failure each tag's BadTimes grows and its ErrorCode becomes -1, while Content keeps
        /// the last decoded value. A failed block does not stop the blocks after it.
        /// </summary>
        public static void BulkRead(List<MyReadPair> AllReadList, RealDriverBase RealDriver)
        {
            foreach (var readpair in AllReadList)
            {
                string AddrType = readpair.addrType;
                int FirstBegin = readpair.begin_addrValue;
                int Count = readpair.count;
                var TagList = readpair.TagList;
                var PlcRegisterValue = RealDriver.BuildPLCAddress<int>(AddrType, FirstBegin);

                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                // Count never exceeds OneBulkMaxBytes, so it fits the ushort length.
                var operateResult = RealDriver.InnerDriverBase.Read(PlcRegisterValue, (ushort)Count);
                string str_dateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                sw.Stop();
                MyLogger.Debug($"end Read plc from {PlcRegisterValue},{Count} bytes, update {TagList.Count} tags, time {sw.ElapsedMilliseconds} ms");
                // Only a successful read advances GoodTimes and UpdateTime, so after a failure
                // UpdateTime still shows the last good read.
                if (operateResult.IsSuccess)
                {
                    foreach (var mytag in TagList)
                    {
                        GetValueFromBuffer(mytag, operateResult, FirstBegin, RealDriver);

                        mytag.UpdateTime = str_dateTime;
                        mytag.GoodTimes = mytag.GoodTimes + 1;

                    }
                }
                else
                {
                    foreach (var mytag in TagList)
                    {
                        mytag.BadTimes = mytag.BadTimes + 1;
                        mytag.Value.ErrorCode = -1;
                    }
                    MyLogger.Error($"Read plc, failed---------------------------");
                }
            }
        }


        /// <summary>
        /// Writes one value to the address built from addrType and addrValue, choosing the PLC call
        /// from writeDataType; newValue must be an OperateResult of the matching type. It returns
        /// the library's result, or null when the cast fails, a bit mask is requested for a type
        /// that does not take one, the type is STRING, or an exception is caught; callers have to
        /// treat null as a failed write. With bitEnable, the 16- to 64-bit integer types rewrite
        /// only the masked bits, while BOOL ignores bitEnable and bitMask.
        /// </summary>
        public static OperateResult WriteByte(RealDriverBase RealDriver, DataType writeDataType, OperateResult newValue, string addrType, string addrValue, bool bitEnable, UInt16 bitMask)
        {
            OperateResult result = null;
            try
            {
                // addrType "DB11" with addrValue "4.2" gives "DB11.4.2"; other types give text
                // such as "M10.3".
                var PlcRegisterValue = RealDriver.BuildPLCAddress<string>(addrType, addrValue);

                switch (writeDataType)
                {
                    case DataType.BOOL:
                        {
                            OperateResult<bool> v = newValue as OperateResult<bool>;
                            if (v != null)
                            {
                                if (v.Content)
                                {
                                    result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, true);
                                }
                                else
                                {
                                    result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, false);
                                }
                            }
                            else
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                        }
                        break;

                    case DataType.SBYTE:
                        {
                            OperateResult<sbyte> v = newValue as OperateResult<sbyte>;
                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                            else if (bitEnable)
                            {
                                MyLogger.Error($"{writeDataType} not support sbyte bitmask");
                            }
                            else
                            {
                                // The sbyte's bits go out unchanged as one byte, so -1 is written
                                // as 0xFF.
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, new byte[] { (byte)v.Content });
                            }
                        }
                        break;
                    case DataType.BYTE:
                        {
                            OperateResult<byte> v = newValue as OperateResult<byte>;
                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                            else if (bitEnable)
                            {
                                MyLogger.Error($"{writeDataType} not support byte bitmask");
                            }
                            else
                            {
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, new byte[] { v.Content });
                            }
                        }
                        break;
                    case DataType.INT16:
                        {
                            OperateResult<Int16> v = newValue as OperateResult<Int16>;

                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");

                            }
                            else if (bitEnable)
                            {
                                OperateResult<Int16> current = RealDriver.InnerDriverBase.ReadInt16(PlcRegisterValue);
                                Int16 currentValue = current.Content;
                                // bitPos becomes the index of the mask's lowest set bit: 0x00F0
                                // gives 4, and a zero mask stops at 0.
                                int bitPos = 0;
                                UInt16 mask = bitMask;
                                while ((mask & 1) == 0 && mask != 0)
                                {
                                    mask >>= 1;
                                    bitPos++;
                                }
                                Int16 shiftedValue = (Int16)(v.Content << bitPos);
                                UInt16 clearMask = (UInt16)~bitMask;
                                // This is a read-modify-write. Current 0x1234, bitMask 0x00F0 and
                                // value 5 give bitPos 4 and shiftedValue 0x50, so 0x50 | (0x1234 &
                                // 0xFF0F) = 0x1254. Value bits shifted outside the mask are
                                // dropped, and a zero mask writes back the value just read. A
                                // failed read is returned and nothing is written. A change made in
                                // the PLC between this read and the write is overwritten.
                                Int16 mergedValue = (Int16)((shiftedValue & bitMask) | (currentValue & clearMask));

                                result = current.IsSuccess ? RealDriver.InnerDriverBase.Write(PlcRegisterValue, mergedValue) : current;
                            }
                            else
                            {
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, v.Content);
                            }
                        }
                        break;
                    case DataType.UINT16:
                        {
                            OperateResult<UInt16> v = newValue as OperateResult<UInt16>;
                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                            else if (bitEnable)
                            {
                                OperateResult<UInt16> current = RealDriver.InnerDriverBase.ReadUInt16(PlcRegisterValue);
                                UInt16 currentValue = current.Content;
                                // This is the same merge as INT16 in unsigned form. With bitMask
                                // 0x0101, bitPos is 0, so only value bits 0 and 8 reach the PLC
                                // word.
                                int bitPos = 0;
                                UInt16 mask = bitMask;
                                while ((mask & 1) == 0 && mask != 0)
                                {
                                    mask >>= 1;
                                    bitPos++;
                                }
                                UInt16 shiftedValue = (UInt16)(v.Content << bitPos);
                                UInt16 clearMask = (UInt16)~bitMask;
                                UInt16 mergedValue = (UInt16)((shiftedValue & bitMask) | (currentValue & clearMask));

                                result = current.IsSuccess ? RealDriver.InnerDriverBase.Write(PlcRegisterValue, mergedValue) : current;
                            }
                            else
                            {
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, v.Content);
                            }
                        }
                        break;

                    case DataType.DINT32:
                        {
                            OperateResult<Int32> v = newValue as OperateResult<Int32>;
                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                            else if (bitEnable)
                            {
                                OperateResult<Int32> current = RealDriver.InnerDriverBase.ReadInt32(PlcRegisterValue);
                                Int32 currentValue = current.Content;
                                int bitPos = 0;
                                // bitMask is UInt16, so bitPos is at most 15 and only bits 0 to 15
                                // can be masked on the 32- and 64-bit types.
                                UInt16 mask = bitMask;
                                while ((mask & 1) == 0 && mask != 0)
                                {
                                    mask >>= 1;
                                    bitPos++;
                                }
                                Int32 shiftedValue = v.Content << bitPos;
                                // ~bitMask is computed on the promoted int, so mask 0x00F0 gives
                                // 0xFFFFFF0F and bits 16 to 31 of the current value are kept.
                                Int32 clearMask = ~bitMask;
                                Int32 mergedValue = (shiftedValue & bitMask) | (currentValue & clearMask);

                                result = current.IsSuccess ? RealDriver.InnerDriverBase.Write(PlcRegisterValue, mergedValue) : current;
                            }
                            else
                            {
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, v.Content);
                            }
                        }
                        break;
                    case DataType.UDINT32:
                        {
                            OperateResult<UInt32> v = newValue as OperateResult<UInt32>;
                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                            else if (bitEnable)
                            {
                                OperateResult<UInt32> current = RealDriver.InnerDriverBase.ReadUInt32(PlcRegisterValue);
                                UInt32 currentValue = current.Content;
                                int bitPos = 0;
                                UInt16 mask = bitMask;
                                while ((mask & 1) == 0 && mask != 0)
                                {
                                    mask >>= 1;
                                    bitPos++;
                                }
                                UInt32 shiftedValue = v.Content << bitPos;
                                // The cast keeps the same bit pattern: mask 0x00F0 gives
                                // 0xFFFFFF0F.
                                UInt32 clearMask = (UInt32)~bitMask;
                                UInt32 mergedValue = (shiftedValue & bitMask) | (currentValue & clearMask);

                                result = current.IsSuccess ? RealDriver.InnerDriverBase.Write(PlcRegisterValue, mergedValue) : current;
                            }
                            else
                            {
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, v.Content);
                            }
                        }
                        break;

                    case DataType.INT64:
                        {
                            OperateResult<Int64> v = newValue as OperateResult<Int64>;
                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                            else if (bitEnable)
                            {
                                OperateResult<Int64> current = RealDriver.InnerDriverBase.ReadInt64(PlcRegisterValue);
                                Int64 currentValue = current.Content;
                                int bitPos = 0;
                                UInt16 mask = bitMask;
                                while ((mask & 1) == 0 && mask != 0)
                                {
                                    mask >>= 1;
                                    bitPos++;
                                }
                                Int64 shiftedValue = v.Content << bitPos;
                                // ~bitMask is a negative int that widens with sign extension, so
                                // mask 0x00F0 gives 0xFFFFFFFFFFFFFF0F and bits 16 to 63 of the
                                // current value are kept.
                                Int64 clearMask = ~bitMask;
                                Int64 mergedValue = (shiftedValue & bitMask) | (currentValue & clearMask);

                                result = current.IsSuccess ? RealDriver.InnerDriverBase.Write(PlcRegisterValue, mergedValue) : current;
                            }
                            else
                            {
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, v.Content);
                            }
                        }
                        break;
                    case DataType.UINT64:
                        {
                            OperateResult<UInt64> v = newValue as OperateResult<UInt64>;
                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                            else if (bitEnable)
                            {
                                OperateResult<UInt64> current = RealDriver.InnerDriverBase.ReadUInt64(PlcRegisterValue);
                                UInt64 currentValue = current.Content;
                                int bitPos = 0;
                                UInt16 mask = bitMask;
                                while ((mask & 1) == 0 && mask != 0)
                                {
                                    mask >>= 1;
                                    bitPos++;
                                }
                                UInt64 shiftedValue = v.Content << bitPos;
                                // In the default unchecked context, the cast of the negative int
                                // gives the same 0xFFFFFFFFFFFFFF0F pattern for mask 0x00F0.
                                UInt64 clearMask = (UInt64)~bitMask;
                                UInt64 mergedValue = (shiftedValue & bitMask) | (currentValue & clearMask);

                                result = current.IsSuccess ? RealDriver.InnerDriverBase.Write(PlcRegisterValue, mergedValue) : current;
                            }
                            else
                            {
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, v.Content);
                            }
                        }
                        break;

                    case DataType.FLOAT32:
                        {
                            OperateResult<float> v = newValue as OperateResult<float>;
                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                            else if (bitEnable)
                            {
                                // Floating-point values are only written whole; a bit-mask request
                                // writes nothing and leaves the result null.
                                MyLogger.Error($"{writeDataType} not support float bitmask");
                            }
                            else
                            {
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, v.Content);
                            }
                        }
                        break;
                    case DataType.FLOAT64:
                        {
                            OperateResult<double> v = newValue as OperateResult<double>;
                            if (v == null)
                            {
                                MyLogger.Error($"{writeDataType} 转换数据类型失败");
                            }
                            else if (bitEnable)
                            {
                                MyLogger.Error($"{writeDataType} not support double bitmask");
                            }
                            else
                            {
                                result = RealDriver.InnerDriverBase.Write(PlcRegisterValue, v.Content);
                            }
                        }
                        break;
                    case DataType.STRING:
                        // Strings are never written, and the result stays null.
                        MyLogger.Error($"{writeDataType} 转换数据类型失败");
                        break;
                }
            }
            catch (Exception e)
            {
                // result is assigned only after a PLC call completes, so any exception leads to a
                // null return, logged by its message only.
                MyLogger.Error($"{e.Message}");
            }

            return result;
        }
    }
}
