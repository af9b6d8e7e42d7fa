namespace Oblerio.DaliConfigurator.Communication.Modbus
{
    using global::Modbus.Device;
    using System;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Thin wrapper over an NModbus4 IP master on one TcpClient. Every read and write returns false
    /// on an exception and prints it to the console instead of throwing.
    /// </summary>
    public class CModbusAPI
    {
        private ModbusIpMaster m_objTCPMasterNMODBUS;
        internal TcpClient m_TCPClient;
        /// <summary>
        /// 0x1388 is 5000; it is used as both the send and receive socket timeout in milliseconds.
        /// </summary>
        internal ushort m_usTimeoutEthernet = 0x1388;

        internal void Destroy()
        {
            if (this.m_TCPClient != null)
            {
                this.m_TCPClient.Close();
                this.m_TCPClient = null;
            }
        }

        private void CreateTCP()
        {
            // The master is created only once per client; Connect and Disconnect null it so that a
            // new socket gets a new master.
            if (this.m_objTCPMasterNMODBUS == null)
            {
                this.m_objTCPMasterNMODBUS = ModbusIpMaster.CreateIp(this.m_TCPClient);
            }
        }

        public bool IsConnected()
        {
            return ((this.m_TCPClient != null) && this.m_TCPClient.Connected);
        }

        internal bool Connect(string sSlaveAddress)
        {
            bool flag = false;
            try
            {
                // A reconnect always closes the old socket first, so the else branch below is
                // never reached after this block.
                if (this.m_TCPClient != null)
                {
                    Thread.Sleep(100);
                    this.m_TCPClient.Close();
                    this.m_TCPClient = null;
                    this.m_objTCPMasterNMODBUS = null;
                }
                if (this.m_TCPClient == null)
                {
                    // 0x1f6 is port 502, the standard Modbus TCP port. The constructor connects at
                    // once and throws on failure, which the catch turns into false.
                    this.m_TCPClient = new TcpClient(sSlaveAddress, 0x1f6);
                    this.m_TCPClient.Client.SendTimeout = this.m_usTimeoutEthernet;
                    this.m_TCPClient.Client.ReceiveTimeout = this.m_usTimeoutEthernet;
                }
                else
                {
                    this.m_TCPClient.Client.Connect(sSlaveAddress, 0x1f6);
                }
                this.CreateTCP();
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            return flag;
        }

        /// <summary>
        /// Returns false when there was no client to close.
        /// </summary>
        internal bool Disconnect()
        {
            bool flag = false;
            if (this.m_TCPClient != null)
            {
                Thread.Sleep(100);
                this.m_TCPClient.Close();
                this.m_TCPClient = null;
                this.m_objTCPMasterNMODBUS = null;
                flag = true;
            }
            return flag;
        }

        internal bool WriteSingleCoil(ushort usStartAddress, bool bCoil)
        {
            return this.WriteSingleCoil(usStartAddress, bCoil, 0);
        }

        internal bool WriteSingleCoil(ushort usStartAddress, bool bCoil, byte byUnitID)
        {
            bool flag = false;
            try
            {
                // Throws NullReferenceException, caught here, if Connect has not succeeded,
                // because the master is still null.
                this.m_objTCPMasterNMODBUS.WriteSingleCoil(byUnitID, usStartAddress, bCoil);
                flag = true;
            }
            catch (Exception exception)
            {
                flag = false;
                Console.WriteLine(exception.ToString());
            }
            return flag;
        }

        internal bool WriteMultipleCoils(ushort usStartAddress, bool[] aData)
        {
            return this.WriteMultipleCoils(usStartAddress, aData, 0);
        }

        internal bool WriteMultipleCoils(ushort usStartAddress, bool[] aData, byte byUnitID)
        {
            bool flag = false;
            try
            {
                this.m_objTCPMasterNMODBUS.WriteMultipleCoils(byUnitID, usStartAddress, aData);
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            return flag;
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
            bool flag = false;
            ushort[] numArray = new ushort[1];
            try
            {
                numArray = this.m_objTCPMasterNMODBUS.ReadHoldingRegisters(byUnitID, usStartAddress, 1);
                // Only the selected half is replaced. For example, word 0x1234 with byte 0xAB as
                // the high byte becomes 0xAB34.
                numArray[0] = this.SetByteInWord(numArray[0], byData, bHighByte);
                this.m_objTCPMasterNMODBUS.WriteSingleRegister(byUnitID, usStartAddress, numArray[0]);
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            // If the call fails, the caller receives whatever numArray held at that point: the
            // empty word, or the read value if only the write failed.
            aWordData = numArray;
            return flag;
        }

        internal bool WriteSingleWord(ushort usStartAddress, ushort usWord)
        {
            return this.WriteSingleWord(usStartAddress, usWord, 0);
        }

        internal bool WriteSingleWord(ushort usStartAddress, ushort usWord, byte byUnitID)
        {
            bool flag = false;
            try
            {
                this.m_objTCPMasterNMODBUS.WriteSingleRegister(byUnitID, usStartAddress, usWord);
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            return flag;
        }

        internal bool WriteMultipleWords(ushort usStartAddress, ushort[] usWord)
        {
            return this.WriteMultipleWords(usStartAddress, usWord, 0);
        }

        internal bool WriteMultipleWords(ushort usStartAddress, ushort[] aData, byte byUnitID)
        {
            bool flag = false;
            try
            {
                this.m_objTCPMasterNMODBUS.WriteMultipleRegisters(byUnitID, usStartAddress, aData);
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            return flag;
        }

        internal bool ReadCoil(ushort usStartAddress, ref bool[] aData)
        {
            return this.ReadCoil(usStartAddress, ref aData, 0);
        }

        /// <summary>
        /// The length of aData on input sets how many coils are read; on success the array is
        /// replaced by the result.
        /// </summary>
        internal bool ReadCoil(ushort usStartAddress, ref bool[] aData, byte byUnitID)
        {
            bool flag = false;
            try
            {
                aData = this.m_objTCPMasterNMODBUS.ReadCoils(byUnitID, usStartAddress, (ushort)aData.Length);
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            return flag;
        }

        internal bool ReadDiscreteInput(ushort usStartAddress, ref bool[] aData)
        {
            return this.ReadDiscreteInput(usStartAddress, ref aData, 0);
        }

        internal bool ReadDiscreteInput(ushort usStartAddress, ref bool[] aData, byte byUnitID)
        {
            bool flag = false;
            try
            {
                aData = this.m_objTCPMasterNMODBUS.ReadInputs(byUnitID, usStartAddress, (ushort)aData.Length);
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            return flag;
        }

        internal bool ReadByte(ushort usStartAddress, ref byte byData, bool bHighByte)
        {
            return this.ReadByte(usStartAddress, ref byData, bHighByte, 0);
        }

        internal bool ReadByte(ushort usStartAddress, ref byte byData, bool bHighByte, byte byUnitID)
        {
            bool flag = false;
            ushort[] numArray = new ushort[1];
            try
            {
                numArray = this.m_objTCPMasterNMODBUS.ReadInputRegisters(byUnitID, usStartAddress, (ushort)numArray.Length);
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            // Runs even after a failure, so on error byData is set from the initial zero word,
            // giving 0.
            byData = this.GetByteInWord(numArray[0], bHighByte);
            return flag;
        }

        internal bool ReadHoldingRegisters(ushort usStartAddress, ref ushort[] aData)
        {
            return this.ReadHoldingRegisters(usStartAddress, ref aData, 0);
        }

        internal ushort[] ReadWriteHoldingRegisters(ushort startReadAddress, ushort numberOfPointsToRead, ushort startWriteAddress, ushort[] data)
        {
            // Unlike the other members, this has no unit ID and no try/catch, so exceptions reach
            // the caller.
            return this.m_objTCPMasterNMODBUS.ReadWriteMultipleRegisters(startReadAddress, numberOfPointsToRead, startWriteAddress, data);
        }

        internal bool ReadHoldingRegisters(ushort usStartAddress, ref ushort[] aData, byte byUnitID)
        {
            bool flag = false;
            try
            {
                // The element count of aData is the register count requested; the array is
                // replaced on success.
                aData = this.m_objTCPMasterNMODBUS.ReadHoldingRegisters(byUnitID, usStartAddress, (ushort)aData.Length);
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            return flag;
        }

        internal bool ReadInputRegisters(ushort usStartAddress, ref ushort[] usWord)
        {
            return this.ReadInputRegisters(usStartAddress, ref usWord, 0);
        }

        internal bool ReadInputRegisters(ushort usStartAddress, ref ushort[] aData, byte byUnitID)
        {
            bool flag = false;
            try
            {
                aData = this.m_objTCPMasterNMODBUS.ReadInputRegisters(byUnitID, usStartAddress, (ushort)aData.Length);
                flag = true;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.ToString());
                flag = false;
            }
            return flag;
        }

        private ushort SetByteInWord(ushort usWord, byte byByte, bool bHighByte)
        {
            ushort num = 0;
            if (bHighByte)
            {
                // The high byte takes byByte and the low byte is kept. For example, 0x1234 with
                // 0xAB gives 0xAB34; with bHighByte false the result is 0x12AB.
                num = (ushort)((usWord & 0xff) | (byByte << 8));
            }
            else
            {
                num = (ushort)((usWord & 0xff00) | byByte);
            }
            return num;
        }

        private byte GetByteInWord(ushort usWord, bool bHighByte)
        {
            byte num = 0;
            if (bHighByte)
            {
                num = (byte)((usWord & 0xff00) >> 8);
            }
            else
            {
                num = (byte)(usWord & 0xff);
            }
            return num;
        }

        /// <summary>
        /// Accepts only four dot-separated parts, each between 0 and 255. A null string throws on
        /// Split and is caught, giving false.
        /// </summary>
        public static bool IsValidIPAddress(string sAddress)
        {
            bool flag = true;
            try
            {
                char[] anySeparator = new char[] { '.' };
                int num;
                string[] strArray = sAddress.Split(anySeparator);
                if (strArray.Length != 4)
                {
                    return false;
                }
                for (int i = 0; i < 4; i++)
                {
                    // IsNumericInt32 also lets through signs and surrounding spaces, so the range
                    // check below is still needed to reject negative values.
                    if (!IsNumericInt32(strArray[i]))
                    {
                        return false;
                    }
                    num = int.Parse(strArray[i]);
                    if ((num < 0) || (num > 0xff))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        public static bool IsNumericInt32(string sValue)
        {
            bool flag = false;
            try
            {
                Convert.ToInt32(sValue);
                flag = true;
            }
            catch
            {
            }
            return flag;
        }
    }
}
