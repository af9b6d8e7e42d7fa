/*
 * Contract for the device connection: it exposes the WBC and Modbus link objects and the Mbx20
 * mailbox with its events. It also offers calls to open and close the link, scan modules, and move
 * registers and process bytes. Mbx20 sends and receives through ReadInputBytes and
 * WriteOutputBytes, so an implementation has to serve those two for the mailbox to work.
 */
namespace Oblerio.DaliConfigurator.Communication
{
    using Modbus;
    using System;
    using System.Collections.Generic;
    using Mailbox;
    using Module;
    using Settings;
    using WBCCommNET;
    using WBCConnection;
    using Enumerations;

    public interface ICommunicationService
    {
        /// <summary>
        /// Mailbox events hand out MbxSync for state changes, and MbxRcvMessage or MbxSndMessage
        /// parsed from each frame.
        /// </summary>
        event EventHandler<MbxSync> OnMailBoxSynchronize;
        event EventHandler OnMailBoxError;
        event EventHandler<MbxRcvMessage> OnMailBoxMessageRcvd;
        event EventHandler<MbxSndMessage> OnMailBoxMessageSend;

        CWBCCommNET WbcCommunication { get; }
        CWBCConnection WbcConnection { get; }
        CModbusAPI ModbusCommunication { get; }
        Mbx20 Mailbox { get; }
        ConnectionSettings Settings { get; }
        bool MbxIsConnected { get; }
        bool IsOpen { get; }
        IModuleCommunicationService ModuleCommunicationService { get; }
        void ResetConnectionSettings(uint modulePosition, uint inOffset, uint outOffset);
        bool OpenConnection();
        bool CloseConnection();
        
        bool StartMailBox();
        void StopMailBox();
        
        List<uint> ScanForNodeSubBusId(out string couplerDescription);
        ScanResult GetModulInfoByRelativePosition(uint moduleId, uint relativePosition, out uint absolutePosition, out uint offsetIn, out uint offsetOut);
        List<ModuleInformation> GetModuleInformation(uint moduleId);
        ScanResult GetOffsetSettingsByRelativePosition(uint moduleId, out uint offsetIn, out uint offsetOut);
        bool EnableControlMode(ushort position, bool onlyCheckTcm = false);
        bool IsTcmSupported();
        ushort[] ReadRegister(uint tableNo, uint startRegister, uint count);
        bool WriteRegister(uint tableNo, uint startRegister, ushort[] regs);
        /// <summary>
        /// Mbx20 passes useMailbox as true here and in WriteOutputBytes; bytes is ref so an
        /// implementation can hand back a different array.
        /// </summary>
        bool ReadInputBytes(ref byte[] bytes, bool useMailbox);
        bool ReadOutputBytes(uint byteOffset, ref byte[] bytes);
        bool WriteOutputBytes(byte[] bytes, bool useMailbox);
    }
}
