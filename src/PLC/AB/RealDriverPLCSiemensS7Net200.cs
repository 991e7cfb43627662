/*
 * Reads every configured tag of one Siemens S7-200 style device over a persistent TCP pipe. The
 * connection is identified by local and destination TSAP values rather than rack and slot.
 * BulkInit creates the SiemensS7Net client, applies the TSAPs and pipe settings, and shares the
 * client with the base class through InnerDriverBase; it must be called before Connect,
 * BulkReadDevice or Close. BulkReadDevice issues one typed read per tag according to its DataType.
 * It stores the value, error code, timestamp and success or failure count directly in the tag
 * objects, then reports whether any tag is currently good.
 */
using HslCommunication.Core.Pipe;
using PSCommon;
using HslCommunication;
using System.Collections.Generic;
using HslCommunication.Profinet.Siemens;
using HslCommunication.Core;

namespace RealDriver.PLC.AB
{
    /// <summary>
    /// Each BulkReadDevice pass overwrites the tag objects owned by the device configuration; this
    /// class keeps no copy of the values.
    /// </summary>
    public class RealDriverPLCSiemensS7Net200 : RealDriverBase
    {
        /// <summary>
        /// The typed client. ReadString is called on it directly, while the numeric and boolean
        /// reads reach the same object through InnerDriverBase.
        /// </summary>
        private SiemensS7Net InnerDriver;
        private List<MyReadPair> AllReadList = null;
        /// <summary>
        /// Filled by BulkInit. It provides the PLC type, TSAP values, endpoint and the group and
        /// tag lists.
        /// </summary>
        private MyDevicePLCSiemensS7Net200 myDevice;
        /// <summary>
        /// Must run first, because every other method dereferences InnerDriver or myDevice. The as
        /// cast yields null for a device of another type, which makes the next line throw a
        /// NullReferenceException. No connection is opened here, and the method always returns true
        /// when it completes.
        /// </summary>
        public override bool BulkInit(MyDevice device)
        {
            myDevice = device as MyDevicePLCSiemensS7Net200;
            InnerDriver = new SiemensS7Net(myDevice.PlcType);
            // This variant sets the local and destination TSAP from the device instead of rack and
            // slot. Both come straight from configuration and are not checked here.
            InnerDriver.LocalTSAP = myDevice.LocalTSAP;
            InnerDriver.DestTSAP = myDevice.DestTSAP;

            // Timeouts are in milliseconds: connecting and waiting for a reply each give up after
            // 5 seconds.
            HslCommunication.Core.Pipe.PipeTcpNet pipesocket = new HslCommunication.Core.Pipe.PipeTcpNet(myDevice.IP, myDevice.Port);
            pipesocket.ConnectTimeOut = 5000;
            pipesocket.ReceiveTimeOut = 5000;
            pipesocket.SleepTime = 0;
            pipesocket.SocketKeepAliveTime = -1;
            // Keeping the connection open avoids a reconnect for each of the per-tag requests in
            // one pass.
            pipesocket.IsPersistentConnection = true;
            // All later reads and Connect go through this pipe, so its settings apply to them.
            InnerDriver.CommunicationPipe = pipesocket;

            // From here on, InnerDriver and InnerDriverBase refer to one and the same client.
            InnerDriverBase = InnerDriver;
            return true;
        }

        public static int OneBulkMaxBytes = 100;

        /// <summary>
        /// Tags are visited in the order the GroupList and TagList value collections yield them,
        /// with one request each. A failure marks the tag with ErrorCode -1 and increments BadTimes
        /// but keeps the old Content, so consumers must check ErrorCode first. The result is true
        /// when any tag ends with ErrorCode 0, and false otherwise.
        /// </summary>
        public override bool BulkReadDevice()
        {
            foreach (var _g in myDevice.GroupList.Values)
            {
                foreach (var _t in _g.TagList.Values)
                {
                    // Formatted per tag in local time with second resolution. It is set on both
                    // success and failure, so it records when the tag was last tried rather than
                    // when it last read well.
                    string ut = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Every case relies on _t.Value already being an OperateResult of the matching
                    // type. The as cast turns a mismatch into null, and the following assignment
                    // then throws. Tags whose DataType has no case are skipped and keep their
                    // previous ErrorCode.
                    switch (_t.DataType)
                    {
                        case DataType.Boolean:
                            {
                                // Results go into the tag's existing result object rather than a
                                // new one.
                                OperateResult<bool> or = _t.Value as OperateResult<bool>;
                                OperateResult<bool> r = InnerDriverBase.ReadBool(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    // Setting 0 on each success erases a -1 from an earlier failed
                                    // pass.
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    // The counters only ever increase in this class, so together
                                    // they total every attempt on the tag.
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    // Content stays as it was, so an earlier good value sits
                                    // beside the error code.
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.UByte:
                            {
                                OperateResult<byte> or = _t.Value as OperateResult<byte>;
                                // A one-byte raw read; element 0 is the value.
                                OperateResult<byte[]> r = InnerDriverBase.Read(_t.AddrValue, 1);
                                if (r.IsSuccess)
                                {
                                    // Indexing element 0 assumes a successful Read of length 1
                                    // returns at least one byte.
                                    or.Content = r.Content[0];
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.SByte:
                            {
                                OperateResult<sbyte> or = _t.Value as OperateResult<sbyte>;
                                OperateResult<byte[]> r = InnerDriverBase.Read(_t.AddrValue, 1);
                                if (r.IsSuccess)
                                {
                                    // Two's-complement reinterpretation: 100 stays 100, 128
                                    // becomes -128, and 255 becomes -1.
                                    or.Content = (sbyte)r.Content[0];
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.Int16:
                            {
                                OperateResult<short> or = _t.Value as OperateResult<short>;
                                // AddrValue goes to the library unchanged. The client parses the
                                // area and offset from it and converts the reply bytes to the
                                // requested type.
                                OperateResult<short> r = InnerDriverBase.ReadInt16(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.UInt16:
                            {
                                OperateResult<ushort> or = _t.Value as OperateResult<ushort>;
                                OperateResult<ushort> r = InnerDriverBase.ReadUInt16(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                    // Only the UInt16 branch records the library's error text in
                                    // Message. Other types keep whatever Message was there.
                                    or.Message = r.Message;
                                }
                                break;
                            }
                        case DataType.Int32:
                            {
                                OperateResult<int> or = _t.Value as OperateResult<int>;
                                OperateResult<int> r = InnerDriverBase.ReadInt32(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.UInt32:
                            {
                                OperateResult<uint> or = _t.Value as OperateResult<uint>;
                                OperateResult<uint> r = InnerDriverBase.ReadUInt32(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.Int64:
                            {
                                OperateResult<long> or = _t.Value as OperateResult<long>;
                                OperateResult<long> r = InnerDriverBase.ReadInt64(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.UInt64:
                            {
                                OperateResult<ulong> or = _t.Value as OperateResult<ulong>;
                                OperateResult<ulong> r = InnerDriverBase.ReadUInt64(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.Float:
                            {
                                OperateResult<float> or = _t.Value as OperateResult<float>;
                                OperateResult<float> r = InnerDriverBase.ReadFloat(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.Double:
                            {
                                OperateResult<double> or = _t.Value as OperateResult<double>;
                                OperateResult<double> r = InnerDriverBase.ReadDouble(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                        case DataType.String:
                            {
                                OperateResult<string> or = _t.Value as OperateResult<string>;
                                // The string read uses the typed InnerDriver and passes only the
                                // address.
                                OperateResult<string> r = InnerDriver.ReadString(_t.AddrValue);
                                if (r.IsSuccess)
                                {
                                    or.Content = r.Content;
                                    or.ErrorCode = 0;
                                    _t.UpdateTime = ut;
                                    _t.GoodTimes++;
                                }
                                else
                                {
                                    or.ErrorCode = -1;
                                    _t.UpdateTime = ut;
                                    _t.BadTimes++;
                                }
                                break;
                            }
                    }
                }
            }
            // The return value comes from this second pass, which stops at the first tag with
            // ErrorCode 0. For example, one good tag among five failed ones still returns true.
            foreach (var _g in myDevice.GroupList.Values)
            {
                foreach (var _t in _g.TagList.Values)
                {
                    if (_t.Value.ErrorCode == 0) { return true; }
                }
            }
            // Reached when no tag has ErrorCode 0, including the case of a device with no groups
            // or tags.
            return false;
        }

        public override bool Close()
        {
            // Closes the connection, logs the result and returns the library's success flag.
            OperateResult op = InnerDriver.ConnectClose();
            if (op.IsSuccess)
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
            // Opens the connection over the pipe built in BulkInit, logging the endpoint on both
            // outcomes.
            OperateResult op = InnerDriver.ConnectServer();
            if (op.IsSuccess)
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
