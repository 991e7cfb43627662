using HslCommunication;
using HslCommunication.Core;

namespace PSCommon
{
    /// <summary>
    /// What the host calls on every driver: BulkInit with the device, then Connect, BulkReadDevice
    /// for each poll, Write2Device for a single value, and Close.
    /// </summary>
    public abstract class RealDriverBase
    {
        /// <summary>The client that the driver sets up in BulkInit; reads and writes go through it.</summary>
        public NetDeviceBase InnerDriverBase { get; set; }

        public abstract bool BulkInit(MyDevice device);

        public abstract bool Connect();

        public abstract bool BulkReadDevice();

        public abstract bool Close();

        public virtual OperateResult Write2Device(DataType writeDataType, OperateResult newValue, string addrType, string addrValue, bool bitEnable, ushort bitMask)
        {
            return new OperateResult($"{GetType().Name} does not write");
        }

        /// <summary>Joins an area and an address into the address the client takes: "M" and 10 give "M10".</summary>
        public virtual string BuildPLCAddress<T>(string addrType, T addrValue)
        {
            return $"{addrType}{addrValue}";
        }
    }
}
