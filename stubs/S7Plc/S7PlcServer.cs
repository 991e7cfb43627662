// Stand-in for a Siemens S7 PLC (a device, not rebuilt): it keeps I, Q, M and any DB as 65,536
// zero bytes each and answers the S7 subset in ../shared/s7-subset.md, so what it reads back is
// only what was written into it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace S7Plc
{
    /// <summary>
    /// A connection request is confirmed whatever TSAPs it carries, so any rack and slot connects
    /// here, while a real PLC refuses a TSAP it does not serve.
    /// </summary>
    public class S7PlcServer
    {
        private readonly TcpListener listener;
        private readonly Dictionary<int, byte[]> memory = new Dictionary<int, byte[]>();
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>Port 0 takes a free port, which Port then tells.</summary>
        public S7PlcServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(client => client.Dispose());
            }
        }

        /// <summary>
        /// The memory of an area by its S7 code: 0x81 I, 0x82 Q, 0x83 M, 0x84 DB with its number.
        /// </summary>
        public byte[] Area(byte area, int db = 0)
        {
            lock (memory)
            {
                int key = (area << 16) | (area == 0x84 ? db : 0);
                if (!memory.TryGetValue(key, out byte[] bytes))
                {
                    // Any DB number gets zeroed memory the first time it is named, so reading a DB
                    // that was never set up succeeds here, while a real PLC answers that the
                    // object does not exist.
                    memory[key] = bytes = new byte[65536];
                }
                return bytes;
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stop closed the listener.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] header;
                    while ((header = Receive(stream, 4)) != null)
                    {
                        byte[] answer = Answer(Receive(stream, ((header[2] << 8) | header[3]) - 4));
                        if (answer == null)
                        {
                            return;
                        }
                        byte[] frame = new byte[] { 0x03, 0x00, (byte)((answer.Length + 4) >> 8), (byte)(answer.Length + 4) }.Concat(answer).ToArray();
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>Reads count bytes, or gives null when the client closed the connection.</summary>
        private static byte[] Receive(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read == 0)
                {
                    return null;
                }
                offset += read;
            }
            return buffer;
        }

        /// <summary>The answer to one COTP frame, or null to drop the connection.</summary>
        private byte[] Answer(byte[] cotp)
        {
            if (cotp == null || cotp.Length < 2)
            {
                return null;
            }
            if (cotp[1] == 0xE0)
            {
                int local = 0;
                int remote = 0;
                for (int i = 7; i + 1 < cotp.Length; i += 2 + cotp[i + 1])
                {
                    int value = cotp[i + 1] == 2 && i + 3 < cotp.Length ? (cotp[i + 2] << 8) | cotp[i + 3] : 0;
                    local = cotp[i] == 0xC1 ? value : local;
                    remote = cotp[i] == 0xC2 ? value : remote;
                }
                Console.WriteLine($"S7 PLC stand-in: connection request, local TSAP 0x{local:X4}, remote TSAP 0x{remote:X4}");
                byte[] confirm = (byte[])cotp.Clone();
                confirm[1] = 0xD0;
                return confirm;
            }
            if (cotp[1] == 0xF0 && cotp.Length >= 13 && cotp[3] == 0x32 && cotp[4] == 0x01)
            {
                return new byte[] { 0x02, 0xF0, 0x80 }.Concat(Job(cotp.Skip(3).ToArray())).ToArray();
            }
            return null;
        }

        private byte[] Job(byte[] pdu)
        {
            int parameterLength = (pdu[6] << 8) | pdu[7];
            byte[] parameter = pdu.Skip(10).Take(parameterLength).ToArray();
            byte[] data = pdu.Skip(10 + parameterLength).ToArray();
            byte[] answerParameter;
            List<byte> answerData = new List<byte>();
            byte errorClass = 0;
            switch (parameter[0])
            {
                case 0xF0:
                    answerParameter = (byte[])parameter.Clone();
                    // Every setup is answered with a PDU size of 240, whatever size was asked for,
                    // while a real PLC answers with the size it supports.
                    answerParameter[6] = 0x00;
                    answerParameter[7] = 0xF0;
                    break;
                case 0x04:
                case 0x05:
                    answerParameter = new byte[] { parameter[0], parameter[1] };
                    lock (memory)
                    {
                        int offset = 0;
                        for (int i = 0; i < parameter[1]; i++)
                        {
                            byte[] item = parameter.Skip(2 + 12 * i).Take(12).ToArray();
                            if (parameter[0] == 0x04)
                            {
                                ReadItem(item, answerData, i == parameter[1] - 1);
                            }
                            else
                            {
                                answerData.Add(WriteItem(item, data, ref offset));
                            }
                        }
                    }
                    break;
                default:
                    answerParameter = Array.Empty<byte>();
                    errorClass = 0x81;
                    break;
            }
            return new byte[]
            {
                0x32, 0x03, 0x00, 0x00, pdu[4], pdu[5],
                (byte)(answerParameter.Length >> 8), (byte)answerParameter.Length,
                (byte)(answerData.Count >> 8), (byte)answerData.Count, errorClass, (byte)(errorClass == 0 ? 0x00 : 0x04),
            }.Concat(answerParameter).Concat(answerData).ToArray();
        }

        private void ReadItem(byte[] item, List<byte> answer, bool last)
        {
            byte[] area = Memory(item, out int bitAddress, out int count);
            if (area == null || bitAddress / 8 + count > area.Length)
            {
                answer.AddRange(new byte[] { (byte)(area == null ? 0x0A : 0x05), 0x00, 0x00, 0x00 });
                return;
            }
            if (item[3] == 0x01)
            {
                answer.AddRange(new byte[] { 0xFF, 0x03, 0x00, 0x01, (byte)((area[bitAddress / 8] >> (bitAddress % 8)) & 1) });
            }
            else
            {
                answer.AddRange(new byte[] { 0xFF, 0x04, (byte)((count * 8) >> 8), (byte)(count * 8) });
                answer.AddRange(area.Skip(bitAddress / 8).Take(count));
            }
            if (answer.Count % 2 == 1 && !last)
            {
                answer.Add(0x00);
            }
        }

        /// <summary>Writes one item from the data at offset, moves offset past it and gives the return code.</summary>
        private byte WriteItem(byte[] item, byte[] data, ref int offset)
        {
            int length = (data[offset + 2] << 8) | data[offset + 3];
            int bytes = data[offset + 1] == 0x04 ? length / 8 : length;
            byte[] value = data.Skip(offset + 4).Take(bytes).ToArray();
            offset += 4 + bytes + bytes % 2;
            byte[] area = Memory(item, out int bitAddress, out int count);
            if (area == null || bitAddress / 8 + count > area.Length)
            {
                return (byte)(area == null ? 0x0A : 0x05);
            }
            if (item[3] == 0x01)
            {
                int mask = 1 << (bitAddress % 8);
                area[bitAddress / 8] = (byte)(value[0] != 0 ? area[bitAddress / 8] | mask : area[bitAddress / 8] & ~mask);
            }
            else
            {
                Array.Copy(value, 0, area, bitAddress / 8, Math.Min(count, value.Length));
            }
            return 0xFF;
        }

        /// <summary>The area an item names (null when it names none), its bit address and its byte count.</summary>
        private byte[] Memory(byte[] item, out int bitAddress, out int count)
        {
            bitAddress = (item[9] << 16) | (item[10] << 8) | item[11];
            count = item[3] == 0x01 ? 1 : (item[4] << 8) | item[5];
            return item[8] >= 0x81 && item[8] <= 0x84 ? Area(item[8], (item[6] << 8) | item[7]) : null;
        }
    }
}
