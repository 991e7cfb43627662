using System.Collections.Generic;

namespace PSCommon
{
    /// <summary>
    /// One block read: count bytes from begin_addrValue in one area, and the tags decoded from it.
    /// </summary>
    public class MyReadPair
    {
        public string addrType { get; set; }

        public int begin_addrValue { get; set; }

        public int count { get; set; }

        public List<MyTag> TagList { get; set; }
    }
}
