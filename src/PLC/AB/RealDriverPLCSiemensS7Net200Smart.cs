/*
 * Polls a Siemens S7 PLC over TCP and copies each configured tag's value, quality flag, time and
 * counters into the tag objects held by the device. BulkInit must run first: it builds the
 * SiemensS7Net client with a persistent TCP pipe and also hands it to the base class as
 * InnerDriverBase, which BulkReadDevice uses for every type except strings. Connect and Close open
 * and shut that client's link, log the outcome and return it as a bool. BulkReadDevice walks every
 * group and tag, issues one library read per tag chosen by its DataType, and reports whether at
 * least one tag now holds a good value.
 */
using HslCommunication.Core.Pipe;
using HslCommunication.Profinet.Siemens;
using PSCommon;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RealDriver.PLC.AB
{
    /// <summary>
    /// Every member below dereferences myDevice or InnerDriver, so calling Connect, Close or
    /// BulkReadDevice before BulkInit fails with a null reference.
    /// </summary>
    public class RealDriverPLCSiemensS7Net200Smart : RealDriverBase
    {
        /// <summary>
        /// Kept in its own typed field because Connect, Close and the string case call it directly,
        /// while the other reads go through InnerDriverBase.
        /// </summary>
        SiemensS7Net InnerDriver;

        List<MyReadPair> AllReadList;

        public static int OneBulkMaxBytes = 100;

        /// <summary>
        /// Set by BulkInit; supplies PlcType, IP, Port and the GroupList walked on every read pass.
        /// </summary>
        MyDevicePLCSiemensS7Net200Smart myDevice;

        public override bool BulkInit(MyDevice device)
        {
            // The device must be a MyDevicePLCSiemensS7Net200Smart: with any other type the as
            // cast yields null and the next line throws.
            myDevice = device as MyDevicePLCSiemensS7Net200Smart;
            // PlcType selects the S7 family the client speaks to; nothing is sent to the PLC here,
            // the client is only configured.
            InnerDriver = new SiemensS7Net(myDevice.PlcType);
            // Timeouts are in milliseconds, so a silent PLC can hold a connect or a single tag
            // read for up to 5 seconds; the persistent connection setting keeps one socket open
            // across reads instead of opening one per request.
            InnerDriver.CommunicationPipe = new PipeTcpNet(myDevice.IP, myDevice.Port)
            {
                ConnectTimeOut = 5000,
                ReceiveTimeOut = 5000,
                SleepTime = 0,
                SocketKeepAliveTime = -1,
                IsPersistentConnection = true,
            };
            // Same object published to the base class; skipping this assignment would leave every
            // non-string read below calling through null.
            InnerDriverBase = InnerDriver;
            // Always true; whether the PLC is reachable only shows up later in Connect or in the
            // read results.
            return true;
        }

        public override bool BulkReadDevice()
        {

            // Each tag costs its own round trip, so a pass over N tags makes N sequential
            // requests, and with the 5 second receive timeout a dead link can make one pass take
            // several times N seconds.
            foreach (var opcGroupItem in myDevice.GroupList.Values)
            {
                foreach (var opcTagItem in opcGroupItem.TagList.Values)
                {
                    // Stamped per tag in local time to the second, so tags in one pass may carry
                    // different times; failed reads get a stamp as well.
                    string dtString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    switch (opcTagItem.DataType)
                    {

                        case PSCommon.DataType.Bool:
                            {
                                // Each case assumes Value already holds an OperateResult of the
                                // matching type; a mismatch makes the cast null and the Content or
                                // ErrorCode assignment throw, ending the whole pass.
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<bool>;

                                var rtn = InnerDriverBase.ReadBool(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    // Writing into the existing object rather than replacing it;
                                    // ErrorCode 0 is the good marker the final loop looks for.
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    // GoodTimes and BadTimes only grow, so together they count
                                    // every read attempted on this tag.
                                    opcTagItem.GoodTimes += 1;

                                }
                                else
                                {// 读取  异常
                                    // Content is left untouched, so the last good value stays
                                    // readable beside ErrorCode -1; only ErrorCode tells it is
                                    // stale.
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;

                                }
                            }

                            break;

                        case PSCommon.DataType.Byte:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<byte>;

                                // Byte tags read one raw byte at the address; Content[0] is that
                                // byte.
                                var rtn = InnerDriverBase.Read(opcTagItem.AddrValue, 1);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content[0];
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;

                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;
                                }
                            }

                            break;

                        case PSCommon.DataType.SByte:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<SByte>;

                                var rtn = InnerDriverBase.Read(opcTagItem.AddrValue, 1);
                                if (rtn.IsSuccess)
                                {
                                    // The cast reinterprets the bit pattern in C#'s default
                                    // unchecked context: a raw 0xFF becomes -1, while 0x7F stays
                                    // 127.
                                    qualityValue.Content = (SByte)rtn.Content[0];
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;

                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;

                                }
                            }

                            break;

                        case PSCommon.DataType.Short:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<Int16>;

                                // Multi-byte reads start at the given address and the library
                                // turns the bytes into the number with its own byte order for this
                                // client.
                                var rtn = InnerDriverBase.ReadInt16(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;

                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;

                                }
                            }

                            break;

                        case PSCommon.DataType.UShort:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<UInt16>;

                                var rtn = InnerDriverBase.ReadUInt16(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;
                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;
                                    // Only the UShort case copies the library's failure text; the
                                    // other types keep whatever Message their result already held.
                                    qualityValue.Message = rtn.Message;
                                }
                            }

                            break;

                        case PSCommon.DataType.Int:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<Int32>;

                                var rtn = InnerDriverBase.ReadInt32(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;
                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;
                                }
                            }

                            break;

                        case PSCommon.DataType.UInt:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<UInt32>;

                                var rtn = InnerDriverBase.ReadUInt32(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;

                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;

                                }
                            }

                            break;

                        case PSCommon.DataType.Long:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<Int64>;

                                var rtn = InnerDriverBase.ReadInt64(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;
                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;

                                }
                            }

                            break;

                        case PSCommon.DataType.ULong:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<UInt64>;

                                var rtn = InnerDriverBase.ReadUInt64(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;
                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;
                                }
                            }

                            break;

                        case PSCommon.DataType.Float:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<float>;

                                var rtn = InnerDriverBase.ReadFloat(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;
                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;
                                }
                            }

                            break;

                        case PSCommon.DataType.Double:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<double>;

                                var rtn = InnerDriverBase.ReadDouble(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;

                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;

                                }
                            }

                            break;

                        // Unlike the other cases this calls InnerDriver directly, using the
                        // address-only ReadString overload of the typed client.
                        case PSCommon.DataType.String:
                            {
                                var qualityValue = opcTagItem.Value as HslCommunication.OperateResult<string>;

                                // The library reads the length kept before the text, then the text.
                                var rtn = InnerDriver.ReadString(opcTagItem.AddrValue);
                                if (rtn.IsSuccess)
                                {
                                    qualityValue.Content = rtn.Content;
                                    qualityValue.ErrorCode = 0;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.GoodTimes += 1;

                                }
                                else
                                {// 读取  异常
                                    qualityValue.ErrorCode = -1;
                                    opcTagItem.UpdateTime = dtString;
                                    opcTagItem.BadTimes += 1;

                                }
                            }

                            break;

                        // Tags of any other DataType are not read: their counters, time and
                        // ErrorCode stay as they were, so an old ErrorCode of 0 still counts in
                        // the check below.
                        default:
                            break;
                    }
                }
            }


            // 所有的数据中, 是否存在 ErrorCode == 0的
            foreach (var opcGroupItem in myDevice.GroupList.Values)
            {
                // Returns true at the first tag with ErrorCode 0, e.g. one good tag out of 50
                // still makes the pass count as a success.
                foreach (var opcTagItem in opcGroupItem.TagList.Values)
                {
                    if (opcTagItem.Value.ErrorCode == 0)
                    {
                        return true;
                    }
                }
            }

            // Reached when no tag is good, which includes a device whose GroupList or TagLists are
            // empty.
            return false;
        }

        public override bool Close()
        {
            // The library's result alone decides the return value; failure is only logged and
            // returned, not retried.
            if (InnerDriver.ConnectClose().IsSuccess)
            {
                MyLogger.Info($"ConnectClose success-----------");
                return true;
            }
            else
            {
                MyLogger.Error($"ConnectClose failed-----------");
                return false;
            }
        }

        public override bool Connect()
        {
            // Opens the persistent TCP link configured in BulkInit; the endpoint is logged on both
            // outcomes so a log shows which PLC did or did not answer.
            if (InnerDriver.ConnectServer().IsSuccess)
            {
                MyLogger.Info($"ConnectServer success  {myDevice.IP}:{myDevice.Port}-----------");
                return true;
            }
            else
            {
                MyLogger.Error($"ConnectServer failed  {myDevice.IP}:{myDevice.Port}-----------");
                return false;
            }
        }
    }


}
