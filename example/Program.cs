/*
 * Runs one driver once from the command line, or runs the three connection checks when "check" is
 * the only argument. The first argument picks both the driver and the device class that the JSON
 * file is read into; the S7Net and S7NetBatch drivers share one device class. Every tag gets a
 * fresh typed value before BulkInit, and each Tag=value argument is written after Connect. Then
 * one BulkReadDevice fills the tags, and Main prints every tag and closes. Main returns 0 on
 * success, 1 when Connect fails and 2 on bad usage.
 */
using HslCommunication;
using Newtonsoft.Json;
using PSCommon;
using RealDriver.PLC.AB;
using RealDriver.PLC.Siemens;
using RealDriver.PLCSiemens;

namespace Example
{
    /// <summary>
    /// Does the host's part for one driver:
    /// dotnet run --project example -- &lt;S7Net|S7Net200|S7Net200Smart|S7NetBatch&gt; &lt;device.json&gt; [Tag=value ...]
    /// or runs the three connection checks: dotnet run --project example -- check
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // "check" counts only as the sole argument; "check x" falls through to the usage
            // message, because "check" is not a driver name.
            if (args.Length == 1 && args[0] == "check")
            {
                RealDriverPLCSiemensS7NetTest.test();
                RealDriverPLCSiemensS7Net200Test.test();
                RealDriverPLCSiemensS7Net200SmartTest.test();
                return 0;
            }

            (RealDriverBase driver, Type deviceType) = args.Length < 2 ? (null, null) : args[0] switch
            {
                "S7Net" => ((RealDriverBase)new RealDriverPLCSiemensS7Net(), typeof(MyDevicePLCSiemensS7Net)),
                "S7Net200" => (new RealDriverPLCSiemensS7Net200(), typeof(MyDevicePLCSiemensS7Net200)),
                "S7Net200Smart" => (new RealDriverPLCSiemensS7Net200Smart(), typeof(MyDevicePLCSiemensS7Net200Smart)),
                "S7NetBatch" => (new RealDriverPLCSiemensS7NetBatch(), typeof(MyDevicePLCSiemensS7Net)),
                _ => (null, null),
            };
            // driver is null when there are fewer than two arguments or when the name is unknown.
            if (driver == null)
            {
                Console.WriteLine("usage: <S7Net|S7Net200|S7Net200Smart|S7NetBatch> <device.json> [Tag=value ...] | check");
                return 2;
            }

            // Deserializing into the chosen subclass is what fills PlcType, Rack, Slot or the
            // TSAPs; a plain MyDevice would drop those fields.
            MyDevice device = (MyDevice)JsonConvert.DeserializeObject(File.ReadAllText(args[1]), deviceType);
            Dictionary<string, MyTag> tags = new Dictionary<string, MyTag>();
            foreach (MyGroup group in device.GroupList.Values)
            {
                foreach (KeyValuePair<string, MyTag> tag in group.TagList)
                {
                    // Any Value given in the JSON is replaced here with an empty result of the
                    // right generic type, so the drivers can fill it.
                    tag.Value.Value = NewValue(tag.Value.DataType, null);
                    // Tags are looked up by key across all groups, and a later group's tag
                    // overwrites an earlier one with the same key. An assignment therefore reaches
                    // only the last such tag, though the final loop still prints them all.
                    tags[tag.Key] = tag.Value;
                }
            }

            driver.BulkInit(device);
            if (!driver.Connect())
            {
                Console.WriteLine($"Connect to {device.IP}:{device.Port} failed");
                return 1;
            }

            foreach (string assignment in args.Skip(2))
            {
                // Splitting into at most two parts keeps further '=' in the value: "S=a=b" gives
                // tag "S" and text "a=b". An argument without '=' yields one part and is skipped.
                string[] parts = assignment.Split('=', 2);
                if (parts.Length < 2 || !tags.TryGetValue(parts[0], out MyTag tag))
                {
                    Console.WriteLine($"{assignment}: no such tag, skipped");
                    continue;
                }
                OperateResult value;
                try
                {
                    // "300" for a BYTE tag throws OverflowException and "x" for an INT16 tag
                    // throws FormatException; both skip this assignment. STRING text never throws.
                    value = NewValue(tag.DataType, parts[1]);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    Console.WriteLine($"{assignment}: {ex.Message} Skipped.");
                    continue;
                }
                // After BulkInit, so that the Batch driver's rewritten AddrType and AddrValue are used.
                OperateResult written = driver.Write2Device(tag.DataType, value, tag.AddrType, tag.AddrValue, false, 0);
                // A null result, success and failure each print their own line; the loop goes on
                // either way.
                Console.WriteLine(written == null ? $"{assignment}: Write2Device returned null" : written.IsSuccess ? $"{assignment}: written" : $"{assignment}: failed, {written.Message}");
            }

            // The bool result is not checked; each tag's own ErrorCode and counters show what the
            // poll did.
            driver.BulkReadDevice();
            foreach (KeyValuePair<string, MyGroup> group in device.GroupList)
            {
                foreach (KeyValuePair<string, MyTag> pair in group.Value.TagList)
                {
                    MyTag tag = pair.Value;
                    // Value is typed as the non-generic base, so Content is fetched by reflection
                    // from the OperateResult<T> that NewValue put there.
                    object content = tag.Value.GetType().GetProperty("Content").GetValue(tag.Value);
                    Console.WriteLine($"{group.Key} {pair.Key} {tag.AddrType} {tag.AddrValue} {tag.DataType} ErrorCode={tag.Value.ErrorCode} Content={content} UpdateTime={tag.UpdateTime} GoodTimes={tag.GoodTimes} BadTimes={tag.BadTimes}");
                }
            }
            driver.Close();
            return 0;
        }

        /// <summary>
        /// An OperateResult whose type fits the data type, as the drivers require; its Content is
        /// parsed from text, or left at its default when text is null.
        /// </summary>
        private static OperateResult NewValue(DataType type, string text)
        {
            // STRING and any other value not listed keep the text as it is; the lowercase aliases
            // share these values, so they land in the same arms.
            return type switch
            {
                DataType.BOOL => Of(text, bool.Parse),
                DataType.BYTE => Of(text, byte.Parse),
                DataType.SBYTE => Of(text, sbyte.Parse),
                DataType.INT16 => Of(text, short.Parse),
                DataType.UINT16 => Of(text, ushort.Parse),
                DataType.DINT32 => Of(text, int.Parse),
                DataType.UDINT32 => Of(text, uint.Parse),
                DataType.INT64 => Of(text, long.Parse),
                DataType.UINT64 => Of(text, ulong.Parse),
                DataType.FLOAT32 => Of(text, float.Parse),
                DataType.FLOAT64 => Of(text, double.Parse),
                _ => Of(text, s => s),
            };
        }

        private static OperateResult<T> Of<T>(string text, Func<string, T> parse)
        {
            // With null text, Content is default(T): false, 0 or null. NewValue(INT16, "12") gives
            // an OperateResult<short> with Content 12.
            return new OperateResult<T> { Content = text == null ? default : parse(text) };
        }
    }
}
