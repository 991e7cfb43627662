/*
 * Reads all of a Siemens S7 PLC's configured tags in a few contiguous byte blocks over TCP, rather
 * than with one request per tag. BulkInit has to run first. It turns the device's tags into blocks
 * through SiemensByte, creates the SiemensS7Net connection and stores it as InnerDriverBase, where
 * the SiemensByte read and write helpers reach it through this driver. Connect and Close then open
 * and drop that connection, BulkReadDevice refreshes every block, and single writes go through
 * SiemensByte.WriteByte.
 */
using HslCommunication;
using HslCommunication.Core;
using HslCommunication.Core.Pipe;
using HslCommunication.Profinet.Siemens;
using PSCommon;

namespace RealDriver.PLCSiemens
{
    public class RealDriverPLCSiemensS7NetBatch : RealDriverBase
    {
        private SiemensS7Net InnerDriver;

        /// <summary>
        /// Blocks built once in BulkInit; each holds an address type, a first byte, a byte count
        /// and the tags decoded from it.
        /// </summary>
        private List<MyReadPair> AllReadList;

        private MyDevicePLCSiemensS7Net? myDevice;

        public override bool BulkInit(MyDevice device)
        {
            // The device must be a MyDevicePLCSiemensS7Net, because every connection setting below
            // is read from this cast result.
            myDevice = device as MyDevicePLCSiemensS7Net;
            // The three SiemensByte steps only work in this order: tags get byte ranges, ranges
            // are merged into blocks, and then tags are attached to the block that contains them.
            var AllAddrTypeDict = SiemensByte.GetAllAddrTypeDict(device);
            AllReadList = SiemensByte.GetAllReadList(AllAddrTypeDict);
            SiemensByte.FillAllReadList(AllReadList, device);

            InnerDriver = new SiemensS7Net(myDevice.PlcType);
            InnerDriver.Rack = myDevice.Rack;
            InnerDriver.Slot = myDevice.Slot;

            var pipe = new PipeTcpNet(myDevice.IP, myDevice.Port);
            // Connect and receive timeouts are given in milliseconds.
            pipe.ConnectTimeOut = 5000;
            pipe.ReceiveTimeOut = 5000;
            pipe.SleepTime = 0;
            pipe.SocketKeepAliveTime = -1;
            pipe.IsPersistentConnection = true;
            InnerDriver.CommunicationPipe = pipe;

            // SiemensByte reaches the connection only through InnerDriverBase, so this has to be
            // set before any read or write.
            InnerDriverBase = InnerDriver;

            return true;
        }

        public override bool BulkReadDevice()
        {
            SiemensByte.BulkRead(AllReadList, this);

            // Returns true as soon as any tag holds ErrorCode 0 after this pass, so a partial
            // failure still counts as success. It returns false when no tag does, including when
            // there are no blocks.
            foreach (var myReadPair in AllReadList)
            {
                foreach (var mytag in myReadPair.TagList)
                {
                    if (mytag.Value.ErrorCode == 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public override bool Close()
        {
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

        public override OperateResult Write2Device(DataType writeDataType, OperateResult newValue, string addrType, string addrValue, bool bitEnable, UInt16 bitMask)
        {
            return SiemensByte.WriteByte(this, writeDataType, newValue, addrType, addrValue, bitEnable, bitMask);
        }

        // 根据寄存器类型和地址，合成一个  plc 中的地址
        public override string BuildPLCAddress<T>(string addrType, T addrValue)
        {
            string RegisterValue = "";
            // This is a case-insensitive substring test: type "DB11" with 4 gives "DB11.4", and
            // type "M" with 10 gives "M10".
            if (addrType.ToLower().Contains("db"))
            {
                RegisterValue = $"{addrType}.{addrValue}";

            }
            else
            {
                RegisterValue = $"{addrType}{addrValue}";
            }

            return RegisterValue;
        }

    }
}
