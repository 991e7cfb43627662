namespace PSCommon
{
    /// <summary>
    /// The inclusive byte range of one tag.
    /// </summary>
    public class MyBeginEndPair
    {
        public int begin_addrValue { get; set; }

        public int end_addrValue { get; set; }
    }
}
