/*
 * One group of a device's tags, each under its own key.
 */
using System.Collections.Generic;

namespace PSCommon
{
    public class MyGroup
    {
        public Dictionary<string, MyTag> TagList { get; set; } = new Dictionary<string, MyTag>();
    }
}
