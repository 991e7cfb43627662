using HslCommunication.Profinet.Siemens;

namespace PSCommon
{
    /// <summary>
    /// An S7-200 reached through its Ethernet module, addressed by local and destination TSAP.
    /// </summary>
    public class MyDevicePLCSiemensS7Net200 : MyDevice
    {
        public SiemensPLCS PlcType { get; set; }

        public int LocalTSAP { get; set; }

        public int DestTSAP { get; set; }
    }
}
