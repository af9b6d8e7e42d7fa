// Stands in for NModbus4's Modbus.Device.ModbusIpMaster (not served by the NuGet registry here):
// a small Modbus TCP client with the members CModbusAPI calls.
namespace Modbus.Device
{
    using System;
    using System.IO;
    using System.Net.Sockets;

    /// <summary>
    /// Modbus TCP master over one connected TcpClient. Each call sends one request with an MBAP
    /// header and waits for its reply; an exception reply or a broken connection throws.
    /// </summary>
    public class ModbusIpMaster
    {
        private readonly TcpClient m_TCPClient;
        private ushort m_usTransactionId;

        private ModbusIpMaster(TcpClient tcpClient)
        {
            this.m_TCPClient = tcpClient;
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(tcpClient);
        }

        /// <summary>
        /// No count is checked before sending, here or in the other calls, unlike NModbus4, which
        /// rejects a count beyond the function's limit (such as 2000 coils or 125 registers) with
        /// an ArgumentException.
        /// </summary>
        public bool[] ReadCoils(byte unitId, ushort startAddress, ushort numberOfPoints)
        {
            return this.ReadBits(unitId, 1, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(byte unitId, ushort startAddress, ushort numberOfPoints)
        {
            return this.ReadBits(unitId, 2, startAddress, numberOfPoints);
        }

        public ushort[] ReadHoldingRegisters(byte unitId, ushort startAddress, ushort numberOfPoints)
        {
            return this.ReadWords(unitId, 3, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte unitId, ushort startAddress, ushort numberOfPoints)
        {
            return this.ReadWords(unitId, 4, startAddress, numberOfPoints);
        }

        public void WriteSingleCoil(byte unitId, ushort coilAddress, bool value)
        {
            this.Transact(unitId, 5, ModbusFrame.GetBytes(coilAddress, (ushort)(value ? 0xFF00 : 0x0000)));
        }

        public void WriteSingleRegister(byte unitId, ushort registerAddress, ushort value)
        {
            this.Transact(unitId, 6, ModbusFrame.GetBytes(registerAddress, value));
        }

        public void WriteMultipleCoils(byte unitId, ushort startAddress, bool[] data)
        {
            byte[] packed = ModbusFrame.PackBits(data);
            byte[] request = new byte[5 + packed.Length];
            Array.Copy(ModbusFrame.GetBytes(startAddress, (ushort)data.Length), request, 4);
            request[4] = (byte)packed.Length;
            Array.Copy(packed, 0, request, 5, packed.Length);
            this.Transact(unitId, 15, request);
        }

        public void WriteMultipleRegisters(byte unitId, ushort startAddress, ushort[] data)
        {
            byte[] request = new byte[5 + 2 * data.Length];
            Array.Copy(ModbusFrame.GetBytes(startAddress, (ushort)data.Length), request, 4);
            request[4] = (byte)(2 * data.Length);
            Array.Copy(ModbusFrame.GetBytes(data), 0, request, 5, 2 * data.Length);
            this.Transact(unitId, 16, request);
        }

        /// <summary>
        /// Function code 23 on unit 0: the server writes the data first, then reads.
        /// </summary>
        public ushort[] ReadWriteMultipleRegisters(ushort startReadAddress, ushort numberOfPointsToRead, ushort startWriteAddress, ushort[] writeData)
        {
            byte[] request = new byte[9 + 2 * writeData.Length];
            Array.Copy(ModbusFrame.GetBytes(startReadAddress, numberOfPointsToRead, startWriteAddress, (ushort)writeData.Length), request, 8);
            request[8] = (byte)(2 * writeData.Length);
            Array.Copy(ModbusFrame.GetBytes(writeData), 0, request, 9, 2 * writeData.Length);
            return ToWords(this.Transact(0, 23, request), numberOfPointsToRead);
        }

        private bool[] ReadBits(byte unitId, byte functionCode, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = this.Transact(unitId, functionCode, ModbusFrame.GetBytes(startAddress, numberOfPoints));
            if (reply.Length < 1 + (numberOfPoints + 7) / 8)
                throw new IOException("Modbus reply too short.");
            return ModbusFrame.UnpackBits(reply, 1, numberOfPoints);
        }

        private ushort[] ReadWords(byte unitId, byte functionCode, ushort startAddress, ushort numberOfPoints)
        {
            return ToWords(this.Transact(unitId, functionCode, ModbusFrame.GetBytes(startAddress, numberOfPoints)), numberOfPoints);
        }

        /// <summary>
        /// Sends one request PDU (function code plus data) and returns the reply data after the
        /// function code.
        /// </summary>
        private byte[] Transact(byte unitId, byte functionCode, byte[] data)
        {
            NetworkStream stream = this.m_TCPClient.GetStream();
            lock (this)
            {
                ushort transactionId = ++this.m_usTransactionId;
                byte[] frame = new byte[8 + data.Length];
                Array.Copy(ModbusFrame.GetBytes(transactionId, 0, (ushort)(2 + data.Length)), frame, 6);
                frame[6] = unitId;
                frame[7] = functionCode;
                Array.Copy(data, 0, frame, 8, data.Length);
                stream.Write(frame, 0, frame.Length);

                byte[] pdu;
                byte[] header = ModbusFrame.ReadFrame(stream, out pdu);
                if (((header[0] << 8) | header[1]) != transactionId)
                    throw new IOException("Modbus reply to another transaction.");
                // An exception reply throws an IOException with the exception code only in its
                // message, where NModbus4 throws its SlaveException, which carries the code.
                if (pdu[0] == (functionCode | 0x80))
                    throw new IOException(string.Format("Modbus exception {0} on function code {1}.", pdu.Length > 1 ? pdu[1] : 0, functionCode));
                if (pdu[0] != functionCode)
                    throw new IOException("Modbus reply with another function code.");
                byte[] reply = new byte[pdu.Length - 1];
                Array.Copy(pdu, 1, reply, 0, reply.Length);
                return reply;
            }
        }

        /// <summary>
        /// Register data after the byte count, high byte first.
        /// </summary>
        private static ushort[] ToWords(byte[] reply, int count)
        {
            if (reply.Length < 1 + 2 * count)
                throw new IOException("Modbus reply too short.");
            return ModbusFrame.GetWords(reply, 1, count);
        }
    }
}
