// Replacement for HslCommunication (not served by the NuGet registry here): an S7 client over
// ISO-on-TCP that speaks the subset in ../shared/s7-subset.md, so it reaches the PLC stand-in in
// stubs/S7Plc as well as a real PLC.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HslCommunication.Core;
using HslCommunication.Core.Pipe;

namespace HslCommunication.Profinet.Siemens
{
    public class SiemensS7Net : NetDeviceBase
    {
        // "M10", "MW100", "MX10.3", "V10.2", "DB11.0.1": an area letter and an optional width
        // letter, or a DB number, then the byte and an optional bit.
        private static readonly Regex AddressPattern = new Regex(@"^(?:DB(?<db>\d+)\.|(?<area>[IQMV])[BWDX]?)(?<byte>\d+)(?:\.(?<bit>\d+))?$", RegexOptions.IgnoreCase);

        private readonly SiemensPLCS plcType;
        private int pduReference;

        public SiemensS7Net(SiemensPLCS siemens)
        {
            plcType = siemens;
        }

        public byte Rack { get; set; }

        public byte Slot { get; set; }

        /// <summary>The calling TSAP that an S200 sends; the other families derive theirs.</summary>
        public int LocalTSAP { get; set; }

        /// <summary>The called TSAP that an S200 sends; the other families derive theirs.</summary>
        public int DestTSAP { get; set; }

        public PipeTcpNet CommunicationPipe { get; set; }

        /// <summary>
        /// Opens a new connection: the COTP connection request, then setup communication.
        /// </summary>
        public OperateResult ConnectServer()
        {
            OperateResult open = CommunicationPipe.Open();
            if (!open.IsSuccess)
            {
                return open;
            }

            (int local, int remote) = plcType switch
            {
                SiemensPLCS.S200 => (LocalTSAP, DestTSAP),
                SiemensPLCS.S200Smart => (0x0100, 0x0101),
                _ => (0x0100, 0x0100 + Rack * 0x20 + Slot),
            };
            OperateResult<byte[]> confirm = CommunicationPipe.Exchange(new byte[]
            {
                0x03, 0x00, 0x00, 0x16, 0x11, 0xE0, 0x00, 0x00, 0x00, 0x01, 0x00,
                0xC1, 0x02, (byte)(local >> 8), (byte)local, 0xC2, 0x02, (byte)(remote >> 8), (byte)remote, 0xC0, 0x01, 0x0A,
            });
            if (!confirm.IsSuccess)
            {
                return confirm;
            }
            if (confirm.Content.Length < 6 || confirm.Content[5] != 0xD0)
            {
                CommunicationPipe.Close();
                return new OperateResult($"The PLC refused the connection request (TSAP {local:X4} to {remote:X4})");
            }

            OperateResult<byte[]> setup = Job(new byte[] { 0xF0, 0x00, 0x00, 0x01, 0x00, 0x01, 0x01, 0xE0 }, Array.Empty<byte>());
            return setup.IsSuccess ? OperateResult.CreateSuccessResult() : setup;
        }

        public OperateResult ConnectClose()
        {
            CommunicationPipe.Close();
            return OperateResult.CreateSuccessResult();
        }

        public override OperateResult<byte[]> Read(string address, ushort length)
        {
            return ReadItem(address, 0x02, length);
        }

        public override OperateResult<bool> ReadBool(string address)
        {
            OperateResult<byte[]> read = ReadItem(address, 0x01, 1);
            return read.IsSuccess ? OperateResult.CreateSuccessResult(read.Content[0] != 0) : OperateResult.CreateFailedResult<bool>(read);
        }

        /// <summary>
        /// Reads a text as the PLC keeps it: behind a byte with its length on an S7-200 or S7-200
        /// Smart, behind a byte with its maximum length and a byte with its length on the others.
        /// </summary>
        public OperateResult<string> ReadString(string address)
        {
            int header = plcType == SiemensPLCS.S200 || plcType == SiemensPLCS.S200Smart ? 1 : 2;
            OperateResult<byte[]> head = Read(address, (ushort)header);
            if (!head.IsSuccess)
            {
                return OperateResult.CreateFailedResult<string>(head);
            }
            OperateResult<string> text = ReadString(address, (ushort)(header + head.Content[header - 1]));
            return text.IsSuccess ? OperateResult.CreateSuccessResult(text.Content.Substring(header)) : text;
        }

        public override OperateResult Write(string address, byte[] value)
        {
            int bits = value.Length * 8;
            return WriteItem(address, 0x02, value.Length, new byte[] { 0x00, 0x04, (byte)(bits >> 8), (byte)bits }.Concat(value).ToArray());
        }

        public override OperateResult Write(string address, bool value)
        {
            return WriteItem(address, 0x01, 1, new byte[] { 0x00, 0x03, 0x00, 0x01, (byte)(value ? 1 : 0) });
        }

        private OperateResult<byte[]> ReadItem(string address, byte transportSize, int count)
        {
            OperateResult<byte[]> item = Item(address, transportSize, count);
            return item.IsSuccess ? ItemData(Job(Parameter(0x04, item.Content), Array.Empty<byte>())) : item;
        }

        private OperateResult WriteItem(string address, byte transportSize, int count, byte[] data)
        {
            OperateResult<byte[]> item = Item(address, transportSize, count);
            return item.IsSuccess ? WriteAnswer(Job(Parameter(0x05, item.Content), data)) : item;
        }

        /// <summary>
        /// The 12-byte item for an address: BIT items point at the bit, BYTE items at bit 0 of the
        /// byte.
        /// </summary>
        private static OperateResult<byte[]> Item(string address, byte transportSize, int count)
        {
            Match match = AddressPattern.Match(address ?? "");
            if (!match.Success)
            {
                return new OperateResult<byte[]>($"{address} is not an S7 address");
            }
            string area = match.Groups["area"].Value.ToUpperInvariant();
            byte areaCode = area switch { "I" => 0x81, "Q" => 0x82, "M" => 0x83, _ => 0x84 };
            int db = area == "V" ? 1 : match.Groups["db"].Success ? int.Parse(match.Groups["db"].Value) : 0;
            int bitAddress = int.Parse(match.Groups["byte"].Value) * 8 + (transportSize == 0x01 && match.Groups["bit"].Success ? int.Parse(match.Groups["bit"].Value) : 0);
            return OperateResult.CreateSuccessResult(new byte[]
            {
                0x12, 0x0A, 0x10, transportSize, (byte)(count >> 8), (byte)count, (byte)(db >> 8), (byte)db,
                areaCode, (byte)(bitAddress >> 16), (byte)(bitAddress >> 8), (byte)bitAddress,
            });
        }

        private static byte[] Parameter(byte function, byte[] item)
        {
            return new byte[] { function, 0x01 }.Concat(item).ToArray();
        }

        /// <summary>
        /// Sends one S7 job, connecting first when the pipe is closed, and returns the data part of
        /// the PLC's ack.
        /// </summary>
        private OperateResult<byte[]> Job(byte[] parameter, byte[] data)
        {
            if (!CommunicationPipe.IsOpen)
            {
                OperateResult connect = ConnectServer();
                if (!connect.IsSuccess)
                {
                    return OperateResult.CreateFailedResult<byte[]>(connect);
                }
            }

            int length = 17 + parameter.Length + data.Length;
            int reference = ++pduReference;
            byte[] header =
            {
                0x03, 0x00, (byte)(length >> 8), (byte)length, 0x02, 0xF0, 0x80,
                0x32, 0x01, 0x00, 0x00, (byte)(reference >> 8), (byte)reference,
                (byte)(parameter.Length >> 8), (byte)parameter.Length, (byte)(data.Length >> 8), (byte)data.Length,
            };
            OperateResult<byte[]> answer = CommunicationPipe.Exchange(header.Concat(parameter).Concat(data).ToArray());
            if (!answer.IsSuccess)
            {
                return answer;
            }
            byte[] ack = answer.Content;
            if (ack.Length < 19 || ack[5] != 0xF0 || ack[7] != 0x32 || ack[8] != 0x03)
            {
                CommunicationPipe.Close();
                return new OperateResult<byte[]>("The PLC's answer is not an S7 ack");
            }
            if (ack[17] != 0 || ack[18] != 0)
            {
                return new OperateResult<byte[]>($"The PLC refused the job: error class {ack[17]:X2}, code {ack[18]:X2}");
            }
            return OperateResult.CreateSuccessResult(ack.Skip(19 + ((ack[13] << 8) | ack[14])).ToArray());
        }

        /// <summary>
        /// The bytes of the one item in a read ack; size code 04 counts its length in bits.
        /// </summary>
        private static OperateResult<byte[]> ItemData(OperateResult<byte[]> data)
        {
            if (!data.IsSuccess || data.Content[0] != 0xFF)
            {
                return data.IsSuccess ? new OperateResult<byte[]>(ItemError(data.Content[0])) : data;
            }
            int length = (data.Content[2] << 8) | data.Content[3];
            return OperateResult.CreateSuccessResult(data.Content.Skip(4).Take(data.Content[1] == 0x04 ? length / 8 : length).ToArray());
        }

        private static OperateResult WriteAnswer(OperateResult<byte[]> data)
        {
            if (!data.IsSuccess || data.Content[0] != 0xFF)
            {
                return data.IsSuccess ? new OperateResult(ItemError(data.Content[0])) : data;
            }
            return OperateResult.CreateSuccessResult();
        }

        private static string ItemError(byte code)
        {
            return code switch
            {
                0x05 => "The address is out of range",
                0x0A => "The object does not exist",
                _ => $"The PLC answered the item with return code {code:X2}",
            };
        }
    }
}
