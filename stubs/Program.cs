// Stands in for the controller as its own process: serves a ControllerNode over Modbus TCP.
namespace Stubs
{
    using System;
    using System.Net;
    using System.Threading;

    internal static class Program
    {
        /// <summary>
        /// Arguments: address (default 127.0.0.1) and port (default 502). Runs until killed.
        /// </summary>
        private static void Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            int port = args.Length > 1 ? int.Parse(args[1]) : 502;
            var server = new ModbusServer(new ControllerNode());
            server.Start(address, port);
            Console.WriteLine("Controller stand-in: Modbus TCP on {0}:{1}", address, server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
