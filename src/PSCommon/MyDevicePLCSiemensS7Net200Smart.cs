using HslCommunication.Profinet.Siemens;

namespace PSCommon
{
    /// <summary>
    /// An S7-200 Smart, addressed by its PLC type alone.
    /// </summary>
    public class MyDevicePLCSiemensS7Net200Smart : MyDevice
    {
        public SiemensPLCS PlcType { get; set; }
    }
}
