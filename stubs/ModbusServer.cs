// Stands in for the controller's Modbus TCP server (part of the device): serves a ControllerNode's
// process images on a loopback address and port.
namespace Stubs
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Modbus.Device;

    /// <summary>
    /// Modbus TCP server over a node. Input registers (4) read the input image, holding registers
    /// (3, 16, 23) the output image. The unit id is not checked.
    /// </summary>
    public class ModbusServer
    {
        private const byte IllegalFunction = 1;
        private const byte IllegalDataAddress = 2;
        private const byte IllegalDataValue = 3;

        private static readonly byte[] FunctionCodes = { 3, 4, 16, 23 };

        private TcpListener m_Listener;

        public ModbusServer(ControllerNode node)
        {
            this.Node = node;
        }

        public ControllerNode Node { get; private set; }

        /// <summary>
        /// The port listened on (the one the OS chose if Start was given 0).
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)this.m_Listener.LocalEndpoint).Port; }
        }

        public void Start(IPAddress address, int port)
        {
            this.m_Listener = new TcpListener(address, port);
            this.m_Listener.Start();
            new Thread(this.Accept) { IsBackground = true, Name = "Modbus server" }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.m_Listener.AcceptTcpClient();
                    new Thread(() => this.Serve(client)) { IsBackground = true, Name = "Modbus client" }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was closed.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    while (true)
                    {
                        byte[] pdu;
                        byte[] header = ModbusFrame.ReadFrame(stream, out pdu);
                        byte[] reply = this.Handle(pdu);
                        byte[] frame = new byte[7 + reply.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = header[6];
                        Array.Copy(reply, 0, frame, 7, reply.Length);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection or sent a frame with a bad length.
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Answers one request PDU with its reply PDU, or with an exception reply.
        /// </summary>
        private byte[] Handle(byte[] pdu)
        {
            byte functionCode = pdu[0];
            if (Array.IndexOf(FunctionCodes, functionCode) < 0)
                return Exception(functionCode, IllegalFunction);
            byte[] input = this.Node.InputImage;
            byte[] output = this.Node.OutputImage;
            try
            {
                ushort[] fields = ModbusFrame.GetWords(pdu, 1, functionCode == 23 ? 4 : 2);
                int address = fields[0];
                int count = fields[1];
                switch (functionCode)
                {
                    case 3:
                    case 4:
                        {
                            if (count < 1 || count > 125)
                                return Exception(functionCode, IllegalDataValue);
                            ushort[] words = new ushort[count];
                            byte[] image = functionCode == 3 ? output : input;
                            if (!this.Node.ReadWords(image, 0, image.Length, (uint)address, words))
                                return Exception(functionCode, IllegalDataAddress);
                            return DataReply(functionCode, ModbusFrame.GetBytes(words));
                        }
                    case 16:
                        {
                            if (count < 1 || count > 123 || pdu[5] != 2 * count)
                                return Exception(functionCode, IllegalDataValue);
                            if (!this.Node.WriteWords(output, 0, output.Length, (uint)address, ModbusFrame.GetWords(pdu, 6, count)))
                                return Exception(functionCode, IllegalDataAddress);
                            return Echo(pdu, 5);
                        }
                    default:
                        {
                            // 23: the write goes first, then the read.
                            int writeAddress = fields[2];
                            int writeCount = fields[3];
                            if (count < 1 || count > 125 || writeCount < 1 || writeCount > 121 || pdu[9] != 2 * writeCount)
                                return Exception(functionCode, IllegalDataValue);
                            ushort[] words = new ushort[count];
                            if (!this.Node.WriteWords(output, 0, output.Length, (uint)writeAddress, ModbusFrame.GetWords(pdu, 10, writeCount)) ||
                                !this.Node.ReadWords(output, 0, output.Length, (uint)address, words))
                                return Exception(functionCode, IllegalDataAddress);
                            return DataReply(functionCode, ModbusFrame.GetBytes(words));
                        }
                }
            }
            catch (IndexOutOfRangeException)
            {
                // A request shorter than its function code needs.
                return Exception(functionCode, IllegalDataValue);
            }
        }

        private static byte[] Exception(byte functionCode, byte exceptionCode)
        {
            return new byte[] { (byte)(functionCode | 0x80), exceptionCode };
        }

        private static byte[] Echo(byte[] pdu, int length)
        {
            byte[] reply = new byte[length];
            Array.Copy(pdu, reply, length);
            return reply;
        }

        /// <summary>
        /// A read reply: the function code, the byte count, the data.
        /// </summary>
        private static byte[] DataReply(byte functionCode, byte[] data)
        {
            byte[] reply = new byte[2 + data.Length];
            reply[0] = functionCode;
            reply[1] = (byte)data.Length;
            Array.Copy(data, 0, reply, 2, data.Length);
            return reply;
        }
    }
}
