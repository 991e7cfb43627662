using HslCommunication.Profinet.Siemens;

namespace PSCommon
{
    /// <summary>
    /// A controller addressed by PLC type, rack and slot.
    /// </summary>
    public class MyDevicePLCSiemensS7Net : MyDevice
    {
        public SiemensPLCS PlcType { get; set; }

        public byte Rack { get; set; }

        public byte Slot { get; set; }
    }
}
