// Part of the Modbus stand-ins (ModbusIpMaster, ModbusServer): the reading of a frame off the
// connection and the register and bit layouts of Modbus data that the client and the server share.
namespace Modbus.Device
{
    using System.IO;
    using System.Net.Sockets;

    internal static class ModbusFrame
    {
        /// <summary>
        /// Reads one frame: the 7-byte MBAP header, then the PDU (function code and data) of the
        /// length the header gives.
        /// </summary>
        public static byte[] ReadFrame(NetworkStream stream, out byte[] pdu)
        {
            byte[] header = ReadExactly(stream, 7);
            int length = (header[4] << 8) | header[5];
            if (length < 2)
                throw new IOException("Modbus frame with a bad length.");
            pdu = ReadExactly(stream, length - 1);
            return header;
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new IOException("Modbus connection closed.");
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Words as Modbus sends them, high byte first.
        /// </summary>
        public static byte[] GetBytes(params ushort[] words)
        {
            byte[] bytes = new byte[2 * words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                bytes[2 * i] = (byte)(words[i] >> 8);
                bytes[2 * i + 1] = (byte)words[i];
            }
            return bytes;
        }

        public static ushort[] GetWords(byte[] bytes, int index, int count)
        {
            ushort[] words = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                words[i] = (ushort)((bytes[index + 2 * i] << 8) | bytes[index + 2 * i + 1]);
            }
            return words;
        }

        /// <summary>
        /// Bit i is bit i % 8 of byte i / 8.
        /// </summary>
        public static byte[] PackBits(bool[] bits)
        {
            byte[] packed = new byte[(bits.Length + 7) / 8];
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                    packed[i / 8] |= (byte)(1 << (i % 8));
            }
            return packed;
        }

        public static bool[] UnpackBits(byte[] bytes, int index, int count)
        {
            bool[] bits = new bool[count];
            for (int i = 0; i < count; i++)
            {
                bits[i] = (bytes[index + i / 8] & (1 << (i % 8))) != 0;
            }
            return bits;
        }
    }
}
