// Replacement for HslCommunication (not served by the NuGet registry here): the TCP connection to
// one device. It frames nothing itself: it sends a whole TPKT frame and reads one back.
using System;
using System.Net.Sockets;

namespace HslCommunication.Core.Pipe
{
    public class PipeTcpNet
    {
        private readonly string ipAddress;
        private readonly int port;
        private TcpClient client;

        public PipeTcpNet(string ipAddress, int port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
        }

        /// <summary>Milliseconds that opening the connection may take.</summary>
        public int ConnectTimeOut { get; set; } = 10000;

        /// <summary>Milliseconds that one answer may take.</summary>
        public int ReceiveTimeOut { get; set; } = 5000;

        // The drivers set these three only to 0, -1 and true, which is the plain behaviour: no pause
        // between requests, no keep-alive probes, and the socket stays open between requests.
        public int SleepTime { get; set; }

        public int SocketKeepAliveTime { get; set; } = -1;

        public bool IsPersistentConnection { get; set; } = true;

        internal bool IsOpen => client != null;

        internal OperateResult Open()
        {
            Close();
            TcpClient tcp = new TcpClient();
            try
            {
                if (!tcp.ConnectAsync(ipAddress, port).Wait(ConnectTimeOut))
                {
                    throw new TimeoutException($"no answer in {ConnectTimeOut} ms");
                }
            }
            catch (Exception ex)
            {
                tcp.Dispose();
                return new OperateResult($"Connect {ipAddress}:{port} failed: {ex.GetBaseException().Message}");
            }
            tcp.ReceiveTimeout = ReceiveTimeOut;
            client = tcp;
            return OperateResult.CreateSuccessResult();
        }

        /// <summary>
        /// Sends one frame and returns the whole answer frame. Any failure closes the socket, so the
        /// next request connects again.
        /// </summary>
        internal OperateResult<byte[]> Exchange(byte[] frame)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                stream.Write(frame, 0, frame.Length);
                byte[] header = Receive(stream, new byte[4], 0);
                byte[] answer = new byte[(header[2] << 8) | header[3]];
                Array.Copy(header, answer, 4);
                return OperateResult.CreateSuccessResult(Receive(stream, answer, 4));
            }
            catch (Exception ex)
            {
                Close();
                return new OperateResult<byte[]>($"Exchange with {ipAddress}:{port} failed: {ex.GetBaseException().Message}");
            }
        }

        internal void Close()
        {
            client?.Dispose();
            client = null;
        }

        private static byte[] Receive(NetworkStream stream, byte[] buffer, int offset)
        {
            while (offset < buffer.Length)
            {
                int count = stream.Read(buffer, offset, buffer.Length - offset);
                if (count == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                offset += count;
            }
            return buffer;
        }
    }
}
