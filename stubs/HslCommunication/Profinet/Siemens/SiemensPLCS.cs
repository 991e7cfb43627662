// Replacement for HslCommunication (not served by the NuGet registry here): the PLC families that
// the drivers name. The family decides which TSAPs SiemensS7Net sends and how a text is kept.
namespace HslCommunication.Profinet.Siemens
{
    public enum SiemensPLCS
    {
        S1200,
        S200,
        S200Smart,
    }
}
