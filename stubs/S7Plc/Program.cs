// Stand-in for a Siemens S7 PLC (a device, not rebuilt): `dotnet run --project stubs/S7Plc -- [port]`
// listens on 127.0.0.1, port 102 unless another is given, until it is stopped.
using System;
using System.Threading;

namespace S7Plc
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            S7PlcServer server = new S7PlcServer(args.Length > 0 ? int.Parse(args[0]) : 102);
            server.Start();
            Console.WriteLine($"S7 PLC stand-in listening on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
