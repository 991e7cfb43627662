using System.Text;
using HslCommunication;
using PSCommon;
using S7Plc;
using Xunit;

// The console is captured and port 102 is taken by some tests, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RealDriver.Tests
{
    /// <summary>
    /// The PLC stand-in, started in-process for one test, and the helpers that set up its memory
    /// and the host's device, tags and console.
    /// </summary>
    public sealed class Plc : IDisposable
    {
        private readonly S7PlcServer server;

        public Plc(int port = 0)
        {
            server = new S7PlcServer(port);
            server.Start();
        }

        public int Port => server.Port;

        public byte[] M => server.Area(0x83);

        public byte[] Db(int number) => server.Area(0x84, number);

        public void Dispose() => server.Stop();

        /// <summary>
        /// Puts a value into memory as S7 holds it: big-endian, a bool at "byte.bit", text as ASCII.
        /// </summary>
        public static void Seed(byte[] memory, string address, object value)
        {
            string[] parts = address.Split('.');
            int offset = int.Parse(parts[0]);
            if (value is bool)
            {
                memory[offset] |= (byte)(1 << int.Parse(parts[1]));
                return;
            }
            if (value is string text)
            {
                Encoding.ASCII.GetBytes(text).CopyTo(memory, offset);
                return;
            }
            byte[] bytes = value switch
            {
                byte b => new[] { b },
                sbyte s => new[] { (byte)s },
                short v => BitConverter.GetBytes(v),
                ushort v => BitConverter.GetBytes(v),
                int v => BitConverter.GetBytes(v),
                uint v => BitConverter.GetBytes(v),
                long v => BitConverter.GetBytes(v),
                ulong v => BitConverter.GetBytes(v),
                float v => BitConverter.GetBytes(v),
                _ => BitConverter.GetBytes((double)value),
            };
            bytes.Reverse().ToArray().CopyTo(memory, offset);
        }

        /// <summary>A tag whose Value is an empty OperateResult of the type of content, as the host gives it.</summary>
        public static MyTag Tag(string name, DataType type, string addrType, string addrValue, object content)
        {
            OperateResult value = (OperateResult)Activator.CreateInstance(typeof(OperateResult<>).MakeGenericType(content.GetType()));
            return new MyTag { Name = name, DataType = type, AddrType = addrType, AddrValue = addrValue, Value = value };
        }

        public static T Device<T>(T device, int port, IEnumerable<MyTag> tags) where T : MyDevice
        {
            device.IP = "127.0.0.1";
            device.Port = port;
            device.GroupList["group"] = new MyGroup { TagList = tags.ToDictionary(tag => tag.Name) };
            return device;
        }

        public static object Content(MyTag tag) => tag.Value.GetType().GetProperty("Content").GetValue(tag.Value);

        public static string Console(Action action)
        {
            TextWriter console = System.Console.Out;
            StringWriter captured = new StringWriter();
            System.Console.SetOut(captured);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(console);
            }
            return captured.ToString();
        }
    }
}
