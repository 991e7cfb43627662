using System.Collections.Generic;

namespace PSCommon
{
    /// <summary>
    /// One controller as the host configures it: where it is and the groups of tags to poll.
    /// </summary>
    public class MyDevice
    {
        public string IP { get; set; }

        public int Port { get; set; }

        public Dictionary<string, MyGroup> GroupList { get; set; } = new Dictionary<string, MyGroup>();
    }
}
