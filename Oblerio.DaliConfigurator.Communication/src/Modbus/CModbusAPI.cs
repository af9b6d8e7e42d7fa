/*
 * Wraps an NModbus ModbusIpMaster on a single TcpClient. Connect opens the socket and builds the
 * master, Disconnect and Destroy close the socket, and every read or write forwards to the master.
 * Connect has to succeed first, because the master stays null until then. Most calls catch any
 * exception, print it to the console and return false, so failures reach callers only as a bool.
 * Overloads without byUnitID use unit 0, and static helpers check an IP string.
 */
namespace Oblerio.DaliConfigurator.Communication.Modbus
{
    using global::Modbus.Device;
    using System;
    using System.Net.Sockets;
    using System.Threading;

    public class CModbusAPI
    {
        /// <summary>
        /// Built by CreateTCP and bound to the client that is current at that moment; Connect and
        /// Disconnect set it back to null together with the client.
        /// </summary>
        private ModbusIpMaster m_objTCPMasterNMODBUS;
        internal TcpClient m_TCPClient;
        /// <summary>
        /// Send and receive timeout in milliseconds, 0x1388 = 5000; it is applied only to a client
        /// that Connect creates.
        /// </summary>
        internal ushort m_usTimeoutEthernet = 0x1388;

        /// <summary>
        /// Closes and drops the client without the 100 ms pause that Disconnect makes.
        /// </summary>
        internal void Destroy()
        {
            if (this.m_TCPClient != null)
            {
                this.m_TCPClient.Close();
                this.m_TCPClient = null;
            }
        }

        /// <summary>
        /// Creates the master only when none exists, which is why a new client needs the master
        /// cleared first, as Connect does.
        /// </summary>
        private void CreateTCP()
        {
            if (this.m_objTCPMasterNMODBUS == null)
            {
                this.m_objTCPMasterNMODBUS = ModbusIpMaster.CreateIp(this.m_TCPClient);
            }
        }

        /// <summary>
        /// TcpClient.Connected reflects the last socket operation and does not probe the peer, so a
        /// dropped link can still read true until the next call fails.
        /// </summary>
        public bool IsConnected()
        {
            return ((this.m_TCPClient != null) && this.m_TCPClient.Connected);
        }

        /// <summary>
        /// An existing client is closed after a 100 ms pause and dropped together with its master,
        /// so every call builds a fresh TcpClient. Its constructor connects at once and throws on
        /// failure, and the catch turns that into false.
        /// </summary>
        internal bool Connect(string sSlaveAddress)
        {
            bool success = false;
            try
            {
                if (this.m_TCPClient != null)
                {
                    Thread.Sleep(100);
                    this.m_TCPClient.Close();
                    this.m_TCPClient = null;
                    this.m_objTCPMasterNMODBUS = null;
                }
                if (this.m_TCPClient == null)
                {
                    // 0x1f6 is port 502, the standard Modbus TCP port.
                    this.m_TCPClient = new TcpClient(sSlaveAddress, 0x1f6);
                    this.m_TCPClient.Client.SendTimeout = this.m_usTimeoutEthernet;
                    this.m_TCPClient.Client.ReceiveTimeout = this.m_usTimeoutEthernet;
                }
                else
                {
                    this.m_TCPClient.Client.Connect(sSlaveAddress, 0x1f6);
                }
                this.CreateTCP();
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Returns false when no client exists; otherwise it pauses 100 ms, closes the client and
        /// clears both client and master.
        /// </summary>
        internal bool Disconnect()
        {
            bool success = false;
            if (this.m_TCPClient != null)
            {
                Thread.Sleep(100);
                this.m_TCPClient.Close();
                this.m_TCPClient = null;
                this.m_objTCPMasterNMODBUS = null;
                success = true;
            }
            return success;
        }

        /// <summary>
        /// Like the other overloads without byUnitID, this sends to unit 0.
        /// </summary>
        internal bool WriteSingleCoil(ushort usStartAddress, bool bCoil)
        {
            return this.WriteSingleCoil(usStartAddress, bCoil, 0);
        }

        /// <summary>
        /// Any exception, including the one from a null master before Connect, is printed and
        /// reported as false; no retry is made.
        /// </summary>
        internal bool WriteSingleCoil(ushort usStartAddress, bool bCoil, byte byUnitID)
        {
            bool success = false;
            try
            {
                this.m_objTCPMasterNMODBUS.WriteSingleCoil(byUnitID, usStartAddress, bCoil);
                success = true;
            }
            catch (Exception exception)
            {
                success = false;
                Console.WriteLine(exception.ToString());
            }
            return success;
        }

        internal bool WriteMultipleCoils(ushort usStartAddress, bool[] aData)
        {
            return this.WriteMultipleCoils(usStartAddress, aData, 0);
        }

        internal bool WriteMultipleCoils(ushort usStartAddress, bool[] aData, byte byUnitID)
        {
            bool success = false;
            try
            {
                this.m_objTCPMasterNMODBUS.WriteMultipleCoils(byUnitID, usStartAddress, aData);
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            return success;
        }

        internal bool WriteByte(ushort usStartAddress, bool bHighByte, byte byData, out ushort[] aWordData)
        {
            return this.WriteByte(usStartAddress, bHighByte, byData, out aWordData, 0);
        }

        /// <summary>
        /// Read-modify-write of one holding register. Another writer can change the other byte
        /// between the two calls.
        /// </summary>
        internal bool WriteByte(ushort usStartAddress, bool bHighByte, byte byData, out ushort[] aWordData, byte byUnitID)
        {
            bool success = false;
            ushort[] words = new ushort[1];
            try
            {
                // Both steps use holding registers; ReadByte reads an input register instead, a
                // separate Modbus table, so it need not return what this wrote.
                words = this.m_objTCPMasterNMODBUS.ReadHoldingRegisters(byUnitID, usStartAddress, 1);
                words[0] = this.SetByteInWord(words[0], byData, bHighByte);
                this.m_objTCPMasterNMODBUS.WriteSingleRegister(byUnitID, usStartAddress, words[0]);
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            // If the call fails, the caller receives whatever words held at that point: the
            // empty word, or the read value if only the write failed.
            aWordData = words;
            return success;
        }

        internal bool WriteSingleWord(ushort usStartAddress, ushort usWord)
        {
            return this.WriteSingleWord(usStartAddress, usWord, 0);
        }

        internal bool WriteSingleWord(ushort usStartAddress, ushort usWord, byte byUnitID)
        {
            bool success = false;
            try
            {
                this.m_objTCPMasterNMODBUS.WriteSingleRegister(byUnitID, usStartAddress, usWord);
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            return success;
        }

        internal bool WriteMultipleWords(ushort usStartAddress, ushort[] aData)
        {
            return this.WriteMultipleWords(usStartAddress, aData, 0);
        }

        internal bool WriteMultipleWords(ushort usStartAddress, ushort[] aData, byte byUnitID)
        {
            bool success = false;
            try
            {
                this.m_objTCPMasterNMODBUS.WriteMultipleRegisters(byUnitID, usStartAddress, aData);
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            return success;
        }

        internal bool ReadCoil(ushort usStartAddress, ref bool[] aData)
        {
            return this.ReadCoil(usStartAddress, ref aData, 0);
        }

        /// <summary>
        /// The incoming array's length sets how many coils to read, so the caller must pass a sized
        /// array. On success the array is replaced by the one the master returns; on failure it is
        /// left as passed.
        /// </summary>
        internal bool ReadCoil(ushort usStartAddress, ref bool[] aData, byte byUnitID)
        {
            bool success = false;
            try
            {
                aData = this.m_objTCPMasterNMODBUS.ReadCoils(byUnitID, usStartAddress, (ushort)aData.Length);
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            return success;
        }

        internal bool ReadDiscreteInput(ushort usStartAddress, ref bool[] aData)
        {
            return this.ReadDiscreteInput(usStartAddress, ref aData, 0);
        }

        internal bool ReadDiscreteInput(ushort usStartAddress, ref bool[] aData, byte byUnitID)
        {
            bool success = false;
            try
            {
                aData = this.m_objTCPMasterNMODBUS.ReadInputs(byUnitID, usStartAddress, (ushort)aData.Length);
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            return success;
        }

        internal bool ReadByte(ushort usStartAddress, ref byte byData, bool bHighByte)
        {
            return this.ReadByte(usStartAddress, ref byData, bHighByte, 0);
        }

        internal bool ReadByte(ushort usStartAddress, ref byte byData, bool bHighByte, byte byUnitID)
        {
            bool success = false;
            // Starts as one zero word, so a failed read sets byData to 0 instead of leaving the
            // caller's value in place.
            ushort[] words = new ushort[1];
            try
            {
                words = this.m_objTCPMasterNMODBUS.ReadInputRegisters(byUnitID, usStartAddress, (ushort)words.Length);
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            byData = this.GetByteInWord(words[0], bHighByte);
            return success;
        }

        internal bool ReadHoldingRegisters(ushort usStartAddress, ref ushort[] aData)
        {
            return this.ReadHoldingRegisters(usStartAddress, ref aData, 0);
        }

        /// <summary>
        /// Passes no unit id and has no try/catch, so failures surface as exceptions; in Modbus
        /// function 23, the write is carried out before the read within the same request.
        /// </summary>
        internal ushort[] ReadWriteHoldingRegisters(ushort startReadAddress, ushort numberOfPointsToRead, ushort startWriteAddress, ushort[] data)
        {
            return this.m_objTCPMasterNMODBUS.ReadWriteMultipleRegisters(startReadAddress, numberOfPointsToRead, startWriteAddress, data);
        }

        internal bool ReadHoldingRegisters(ushort usStartAddress, ref ushort[] aData, byte byUnitID)
        {
            bool success = false;
            try
            {
                // The array length, cast to ushort, sets the register count; a single Modbus read
                // request carries at most 125 registers.
                aData = this.m_objTCPMasterNMODBUS.ReadHoldingRegisters(byUnitID, usStartAddress, (ushort)aData.Length);
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            return success;
        }

        internal bool ReadInputRegisters(ushort usStartAddress, ref ushort[] aData)
        {
            return this.ReadInputRegisters(usStartAddress, ref aData, 0);
        }

        internal bool ReadInputRegisters(ushort usStartAddress, ref ushort[] aData, byte byUnitID)
        {
            bool success = false;
            try
            {
                // Input registers are read-only in Modbus; as in ReadHoldingRegisters, the array
                // length sets the count.
                aData = this.m_objTCPMasterNMODBUS.ReadInputRegisters(byUnitID, usStartAddress, (ushort)aData.Length);
                success = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Example: word 0x1234 with byte 0xAB gives 0xAB34 for the high byte and 0x12AB for the
        /// low byte; the other byte is kept.
        /// </summary>
        private ushort SetByteInWord(ushort usWord, byte byByte, bool bHighByte)
        {
            ushort result = 0;
            if (bHighByte)
            {
                result = (ushort)((usWord & 0xff) | (byByte << 8));
            }
            else
            {
                result = (ushort)((usWord & 0xff00) | byByte);
            }
            return result;
        }

        /// <summary>
        /// Example: 0xAB34 yields 0xAB for the high byte and 0x34 for the low byte.
        /// </summary>
        private byte GetByteInWord(ushort usWord, bool bHighByte)
        {
            byte value = 0;
            if (bHighByte)
            {
                value = (byte)((usWord & 0xff00) >> 8);
            }
            else
            {
                value = (byte)(usWord & 0xff);
            }
            return value;
        }

        /// <summary>
        /// Accepts only strings of exactly four dot-separated parts, each numeric and between 0 and
        /// 255. A part of 256, a fifth part or an empty part fails, and a null string throws in
        /// Split and is caught as false. Int parsing allows a sign, surrounding spaces and leading
        /// zeros, so parts such as "+1" or "010" still pass.
        /// </summary>
        public static bool IsValidIPAddress(string sAddress)
        {
            bool valid = true;
            try
            {
                char[] anySeparator = new char[] { '.' };
                int value;
                string[] parts = sAddress.Split(anySeparator);
                if (parts.Length != 4)
                {
                    return false;
                }
                for (int i = 0; i < 4; i++)
                {
                    if (!IsNumericInt32(parts[i]))
                    {
                        return false;
                    }
                    value = int.Parse(parts[i]);
                    if ((value < 0) || (value > 0xff))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                valid = false;
            }
            return valid;
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for null without throwing, so null counts as numeric here;
        /// empty, non-numeric and out-of-range strings throw and give false.
        /// </summary>
        public static bool IsNumericInt32(string sValue)
        {
            bool success = false;
            try
            {
                Convert.ToInt32(sValue);
                success = true;
            }
            catch
            {
            }
            return success;
        }
    }
}
