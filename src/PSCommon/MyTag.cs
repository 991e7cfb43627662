using HslCommunication;

namespace PSCommon
{
    /// <summary>
    /// One value polled from a device. Value must hold an OperateResult whose type fits DataType;
    /// the drivers update it in place.
    /// </summary>
    public class MyTag
    {
        public string Name { get; set; }

        public string AddrType { get; set; }

        public string AddrValue { get; set; }

        public DataType DataType { get; set; }

        public OperateResult Value { get; set; }

        public string UpdateTime { get; set; }

        public long GoodTimes { get; set; }

        public long BadTimes { get; set; }

        // The inclusive byte range the value takes and, for a bit, its bit number; SiemensByte
        // fills them when it plans the block reads.
        public int begin_dbb { get; set; }

        public int end_dbb { get; set; }

        public int end_dbx { get; set; }
    }
}
