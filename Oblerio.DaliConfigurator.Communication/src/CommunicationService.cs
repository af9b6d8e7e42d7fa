namespace Oblerio.DaliConfigurator.Communication {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Oblerio.DaliConfigurator.Communication.Enumerations;
    using Oblerio.DaliConfigurator.Communication.Modbus;
    using Oblerio.DaliConfigurator.Communication.Mailbox;
    using Oblerio.DaliConfigurator.Communication.Module;
    using Oblerio.DaliConfigurator.Communication.Settings;
    using Oblerio.WBCCommNET;
    using Oblerio.WBCConnection;
    using Oblerio.WBCErrors;

    /// <summary>
    /// This is our main access class for communication
    /// Public members/properties/methods allows access to protocol and hardware level functions
    /// General communication service with all communication libraries (WBC library, modbus library, mailbox communication)
    /// </summary>
    public sealed class CommunicationService : ICommunicationService {

        private bool _isTcm;

        private const uint CmAlreadyEnabled = 0x20088500u;
        private const uint TcmLongDuration = 0x2008821Du;

        private const uint TcmEnabledOnOtherModule = 0x20088501u;
        private const uint TcmRejectedByPlc = 0x20088505u;

        #region Events

        /// <summary>
        /// Occurs when the mailbox communication is synchronized (also if a reset occurs).
        /// </summary>
        public event EventHandler<MbxSync> OnMailBoxSynchronize;

        /// <summary>
        /// Occurs when a mailbox communication error occurs.
        /// </summary>
        public event EventHandler OnMailBoxError;

        /// <summary>
        /// Occurs when a mailbox message is received.
        /// </summary>
        public event EventHandler<MbxRcvMessage> OnMailBoxMessageRcvd;

        /// <summary>
        /// Occurs when a mailbox message is sent.
        /// </summary>
        public event EventHandler<MbxSndMessage> OnMailBoxMessageSend;

        #endregion Events

        #region Communication Libraries

        /// <summary>
        /// Represents the native library for OBLERIO ethernet/serial communication.
        /// </summary>
        public CWBCCommNET WbcCommunication { get; private set; }

        /// <summary>
        /// Represents a serial/ethernet connection via native library.
        /// </summary>
        public CWBCConnection WbcConnection { get; private set; }

        /// <summary>
        /// Represents a ethernet modbus tcp connection.
        /// </summary>
        public CModbusAPI ModbusCommunication { get; private set; }

        #endregion Communication Libraries

        #region MailBox

        /// <summary>
        /// Gets the mailbox communication.
        /// </summary>
        public Mbx20 Mailbox { get; private set; }
        
        /// <summary>
        /// Gets the connection settings.
        /// </summary>
        public ConnectionSettings Settings { get; private set; }

        /// <summary>
        /// Gets the module communication service.
        /// </summary>
        public IModuleCommunicationService ModuleCommunicationService { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="CommunicationService"/> is connected with mailbox.
        /// </summary>
        /// <value>
        /// <c>true</c> if the mailbox communication is connected; otherwise, <c>false</c>.
        /// </value>
        public bool MbxIsConnected => Mailbox != null && Mailbox.IsActive && Mailbox.IsCommConnected();

        #endregion MailBox

        /// <summary>
        /// Gets a value indicating whether this <see cref="CommunicationService"/> is open.
        /// </summary>
        public bool IsOpen {
            get {
                // WBC is checked first. If both libraries were set, the Modbus state would be
                // ignored.
                if (WbcCommunication != null)
                    return WbcConnection != null && WbcConnection.IsOpen() && WbcConnection.IsConnected(Settings.ModulePosition);
                else if (ModbusCommunication != null)
                    return ModbusCommunication.IsConnected();
                return false;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommunicationService"/> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public CommunicationService(ConnectionSettings settings) {
            Settings = settings;
            ModuleCommunicationService = new ModuleCommunicationService(this);
        }

        /// <summary>
        /// reset module offsets
        /// </summary>
        /// <param name="modulePosition"></param>
        /// <param name="inOffset"></param>
        /// <param name="outOffset"></param>
        public void ResetConnectionSettings(uint modulePosition, uint inOffset, uint outOffset) {
            // In terminal control mode the process data offsets are forced to 0, whatever the scan
            // reported.
            Settings.ProcessDataInputByteOffset = _isTcm ? 0 : inOffset;
            Settings.ProcessDataOutputByteOffset = _isTcm ? 0 : outOffset;
            Settings.ModulePosition = (ushort)modulePosition;
            // Reopens only a live WBC connection, so the new module position takes effect.
            // Connected(0) is checked here, not the stored position.
            if (WbcCommunication != null && WbcConnection != null && WbcConnection.IsOpen() && WbcConnection.IsConnected(0)) {
                CloseConnection();
                OpenConnection();
            }
        }

        /// <summary>
        /// Called when a mailbox event is fired (can occur synchronously or asynchronously)
        /// </summary>
        /// <param name="eventObject">The event object.</param>
        private void OnMailBoxEvent(MBX_2_0.MailboxEvent eventObject) {
            StringBuilder debugOutStr = new StringBuilder();
            switch (eventObject.EventType) {
                // An ERROR event raises OnMailBoxError and shuts the mailbox down.
                case MBX_2_0.MbxEnumerations.enmMBXEventID.ERROR:
                    WriteResultLine("Error in Mailbox (closing now)!");
                    if (OnMailBoxError != null)
                        OnMailBoxError(this, new EventArgs());
                    StopMailBox();
                    break;
                case MBX_2_0.MbxEnumerations.enmMBXEventID.MESSAGE:
                    if (eventObject.Info == (int)MBX_2_0.MbxEnumerations.enmDirection.RECEIVED) {
                        if (OnMailBoxMessageRcvd != null)
                            OnMailBoxMessageRcvd(this, new MbxRcvMessage(eventObject));
                        debugOutStr.AppendLine("MESSAGE received");
                        DebugData(debugOutStr, eventObject);
                        WriteResultLine(debugOutStr.ToString());
                        // Replies are queued only while a request is awaiting them. The list is
                        // locked because this event may come from another thread.
                        if (ModuleCommunicationService.IsAwaitingResponse) {
                            lock (ModuleCommunicationService.ReceivedMessages) {
                                ModuleCommunicationService.ReceivedMessages.Add(new QueryResult(eventObject));
                            }
                        }
                    }
                    else {
                        if (OnMailBoxMessageSend != null)
                            OnMailBoxMessageSend(this, new MbxSndMessage(eventObject));
                        debugOutStr.AppendLine("MESSAGE sent");
                        DebugData(debugOutStr, eventObject);
                        WriteResultLine(debugOutStr.ToString());
                    }
                    break;
                case MBX_2_0.MbxEnumerations.enmMBXEventID.STATE:
                    if (OnMailBoxSynchronize != null)
                        OnMailBoxSynchronize(this, new MbxSync(eventObject.Info));

                    switch ((MBX_2_0.MbxEnumerations.enmMBXState)eventObject.Info) {
                        case MBX_2_0.MbxEnumerations.enmMBXState.MBX_WAIT_RESET:
                            WriteResultLine("Mailbox Status: Wait Reset.");
                            break;
                        case MBX_2_0.MbxEnumerations.enmMBXState.MBX_ERROR:
                            WriteResultLine("Mailbox Status: Error during initalization.");
                            break;
                        case MBX_2_0.MbxEnumerations.enmMBXState.MBX_INIT:
                            WriteResultLine("Mailbox Status: Initalization.");
                            break;
                        case MBX_2_0.MbxEnumerations.enmMBXState.MBX_READY:
                            WriteResultLine("Mailbox Status: Ready.");
                            break;
                        case MBX_2_0.MbxEnumerations.enmMBXState.MBX_SYNC:
                            WriteResultLine("Mailbox Status: Synchronization.");
                            break;
                        default:
                            break;
                    }
                    break;
                case MBX_2_0.MbxEnumerations.enmMBXEventID.FRAGMENT:
                    break;
                default:
                    debugOutStr.AppendLine("Unknown EventType received.");
                    DebugData(debugOutStr, eventObject);
                    WriteResultLine(debugOutStr.ToString());
                    break;
            }
        }
        private void WriteResultLine(string s) {
        }

        /// <summary>
        /// Debugs the data.
        /// </summary>
        /// <param name="sb">The stringbuilder to debug to.</param>
        /// <param name="eventObject">The <see cref="MBX_2_0.MailboxEvent"/> to be debugged .</param>
        private void DebugData(StringBuilder sb, MBX_2_0.MailboxEvent eventObject) {
            if (eventObject.Message != null) {
                sb.Append(string.Format("Protocol ID: 0x{0:X2}, Priority: {1}, Length: {2}{3}", eventObject.Message.ProtokollID, eventObject.Message.Priority, eventObject.Message.MessageLength, Environment.NewLine));
                byte[] arrDebug = eventObject.Message.ToArray();
                int i = 1;
                foreach (byte b in arrDebug) {
                    sb.AppendFormat("0x{0:X2}", b);
                    // Bytes are separated by commas, with a line break after every 16 bytes.
                    sb.Append((i <= arrDebug.Length - 1) ? ", " : "");
                    sb.Append((i % 16 == 0) ? Environment.NewLine : "");
                    i++;
                }
            }
        }

        /// <summary>
        /// Opens a connection with the given specific parameters set in <see cref="ConnectionSettings"/>.
        /// </summary>
        public bool OpenConnection() {
            if (Settings == null)
                return false;

            switch (Settings.ConnectionLibrary) {
                case ConnectionSettings.ConnectLibrary.WbcCom:
                    if (WbcCommunication != null && WbcConnection != null && WbcConnection.IsOpen())
                        CloseConnection();
                    // The last constructor argument is fixed at 2. Any connection type other than
                    // Ethernet, including Offline, uses RS232.
                    WbcConnection = new CWBCConnection(Settings.ConnectionType == ConnectionSettings.ConnectType.Ethernet ? "TCPIP" : "RS232",
                        Settings.Address,
                        Settings.CommunicationTimeout,
                        Settings.RestartTimeout,
                        2);
                    WbcCommunication = new CWBCCommNET(WbcConnection);
                    if (!WbcConnection.Open())
                        return false;

                    // Success requires both opening the link and connecting to the configured
                    // module position.
                    return WbcConnection.Connect(Settings.ModulePosition);
                case ConnectionSettings.ConnectLibrary.Modbus:
                    if (ModbusCommunication != null && ModbusCommunication.IsConnected())
                        CloseConnection();
                    ModbusCommunication = new CModbusAPI();
                    // The Ethernet timeout is fixed at 5000 here and does not come from the
                    // settings.
                    ModbusCommunication.m_usTimeoutEthernet = 5000;
                    return ModbusCommunication.Connect(Settings.Address);
            }
            return false;
        }

        #region NodeScan

        /// <summary>
        /// Scans the node for SubbusId.
        /// </summary>
        /// <param name="couplerDescription">The coupler description.</param>
        /// <returns></returns>
        public List<uint> ScanForNodeSubBusId(out string couplerDescription) {
            couplerDescription = "";
            if (WbcCommunication != null && WbcConnection != null && WbcConnection.IsOpen()) {
                using (Oblerio.NodeTerminalInformation75x.CNodeHandler75x nodeHandler = new Oblerio.NodeTerminalInformation75x.CNodeHandler75x()) {
                    nodeHandler.Initialize(WbcConnection); //set necessary informations for library object

                    if (nodeHandler.DoNodeScan()) {
                        List<Oblerio.NodeTerminalInformation75x.CModuleInfo> moduleInfos = new List<Oblerio.NodeTerminalInformation75x.CModuleInfo>();
                        if (nodeHandler.FillNodeInformation(moduleInfos)) {
                            List<uint> subbusIds = new List<uint>();
                            foreach (Oblerio.NodeTerminalInformation75x.CModuleInfo moduleInfo in moduleInfos) {
                                // Every entry's subbus ID is added, including the coupler's. The
                                // coupler's description is kept as the last one found.
                                if (moduleInfo is Oblerio.NodeTerminalInformation75x.CCouplerInfo)
                                    couplerDescription = moduleInfo.Description();
                                subbusIds.Add(moduleInfo.SubbusId());
                            }
                            return subbusIds;
                        }
                    }
                }
            }
            // Returns null, not an empty list, when the connection is not open or the scan fails.
            return null;
        }

        /// <summary>
        /// Gets the modul information.
        /// </summary>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="relativePosition">The relative position.</param>
        /// <param name="absolutePosition">The absolute position.</param>
        /// <param name="offsetIn">The offset in.</param>
        /// <param name="offsetOut">The offset out.</param>
        /// <returns></returns>
        public ScanResult GetModulInfoByRelativePosition(uint moduleId, uint relativePosition, out uint absolutePosition, out uint offsetIn, out uint offsetOut) {
            absolutePosition = offsetIn = offsetOut = 0;
            if (WbcCommunication == null || WbcConnection == null || !WbcConnection.IsOpen())
                return ScanResult.GeneralError;

            using (Oblerio.NodeTerminalInformation75x.CNodeHandler75x nodeHandler = new Oblerio.NodeTerminalInformation75x.CNodeHandler75x()) {
                nodeHandler.Initialize(WbcConnection); //set necessary informations for library object
                if (!nodeHandler.DoNodeScan())
                    return ScanResult.GeneralError;
                List<Oblerio.NodeTerminalInformation75x.CModuleInfo> moduleInfos = new List<Oblerio.NodeTerminalInformation75x.CModuleInfo>();
                if (nodeHandler.FillNodeInformation(moduleInfos)) {
                    int j = 1;
                    // Index 0 and the last entry of the scan list are skipped. Module positions
                    // are the indexes in between.
                    for (int i = 1; i < moduleInfos.Count - 1; i++) {
                        // relativePosition counts from 1 among modules with this subbus ID. For
                        // example, 2 means the second such module in the node.
                        if (moduleInfos[i].SubbusId() == moduleId && relativePosition == j) {
                            absolutePosition = (uint)i;
                            // Offsets from the scan are in bits. Dividing by 8 turns them into
                            // byte offsets.
                            offsetOut = (uint)(moduleInfos[i].OutputOffset() / 8);
                            offsetIn = (uint)(moduleInfos[i].InputOffset() / 8);
                            break;
                        }
                        else if (moduleInfos[i].SubbusId() == moduleId) {
                            j++;
                        }
                    }
                    // Position 0 can never match, so 0 here means no matching module was found.
                    if (absolutePosition == 0)
                        return ScanResult.InvalidPosition;
                }
                else {
                    return ScanResult.GeneralError;
                }
            }

            return ScanResult.NoError;
        }

        /// <summary>
        /// Gets the module information.
        /// </summary>
        /// <param name="moduleId">The module identifier.</param>
        /// <returns></returns>
        public List<Settings.ModuleInformation> GetModuleInformation(uint moduleId) {
            List<Settings.ModuleInformation> moduleInformations = new List<Settings.ModuleInformation>();
            if (WbcCommunication == null || WbcConnection == null || !WbcConnection.IsOpen())
                return null;

            using (Oblerio.NodeTerminalInformation75x.CNodeHandler75x nodeHandler = new Oblerio.NodeTerminalInformation75x.CNodeHandler75x()) {
                nodeHandler.Initialize(WbcConnection); //set necessary informations for library object
                if (!nodeHandler.DoNodeScan())
                    return null;
                var infos = new List<Oblerio.NodeTerminalInformation75x.CModuleInfo>();
                if (!nodeHandler.FillNodeInformation(infos))
                    return null;

                for (int i = 1; i < infos.Count - 1; i++) {
                    if (infos[i].SubbusId() == moduleId) {
                        moduleInformations.Add(new Settings.ModuleInformation() {
                            AbsoluteModulePosition = (ushort)i,
                            ProcessDataOutputByteOffset = infos[i].OutputOffset() / 8,
                            ProcessDataInputByteOffset = infos[i].InputOffset() / 8
                        });
                    }
                }
            }

            return moduleInformations;
        }

        /// <summary>
        /// Gets the offset settings by relative position.
        /// </summary>
        /// <param name="moduleId">The module identifier.</param>
        /// <param name="offsetIn">The offset in.</param>
        /// <param name="offsetOut">The offset out.</param>
        /// <returns></returns>
        public ScanResult GetOffsetSettingsByRelativePosition(uint moduleId, out uint offsetIn, out uint offsetOut) {
            offsetOut = offsetIn = 0;
            ScanResult result = ScanResult.NoError;
            if (WbcCommunication == null || WbcConnection == null || !WbcConnection.IsOpen())
                return ScanResult.GeneralError;

            uint relPosition = WbcConnection.ModulePos();

            using (Oblerio.NodeTerminalInformation75x.CNodeHandler75x nodeHandler = new Oblerio.NodeTerminalInformation75x.CNodeHandler75x()) {
                nodeHandler.Initialize(WbcConnection); //set necessary informations for library object
                if (!nodeHandler.DoNodeScan())
                    return ScanResult.GeneralError;
                List<Oblerio.NodeTerminalInformation75x.CModuleInfo> moduleInfos = new List<Oblerio.NodeTerminalInformation75x.CModuleInfo>();
                if (nodeHandler.FillNodeInformation(moduleInfos)) {
                    // The connected module position is used as an index into the scan list, which
                    // includes entry 0.
                    if (relPosition < moduleInfos.Count) {
                        if (moduleInfos[(int)relPosition].SubbusId() == moduleId) {
                            offsetOut = moduleInfos[(int)relPosition].OutputOffset() / 8;
                            offsetIn = moduleInfos[(int)relPosition].InputOffset() / 8;
                        }
                        else {
                            result = ScanResult.OtherModuleAtPosition;
                        }
                    }
                    else {
                        result = ScanResult.InvalidPosition;
                    }
                }
                else
                    result = ScanResult.GeneralError;
            }

            return result;
        }

        #endregion NodeScan

        /// <summary>
        /// Enable control mode on module with the relative position
        /// </summary>
        /// <param name="position">The relative position.</param>
        public bool EnableControlMode(ushort position, bool onlyCheckTcm = false) {
            // Any active control mode is dropped first. Terminal control mode is then tried on the
            // module, and plain control mode is the fallback.
            if (WbcCommunication != null) {
                if (WbcCommunication.IsControlModeActive())
                    WbcCommunication.DisableControlMode();
                _isTcm = false;
                // With onlyCheckTcm, support for terminal control mode is enough to mark the
                // service as TCM without enabling it.
                if (onlyCheckTcm && IsTcmSupported()) {
                    _isTcm = true;
                    return true;
                }
                if (EnableTerminalControlMode(position, 1, 0, null)) {
                    _isTcm = true;
                    return true;
                }
                WbcCommunication.EnableControlMode();
                return WbcCommunication.IsControlMode();
            }
            return false;
        }

        public bool IsTcmSupported() {
            ushort type = 0;
            ushort terminalControlMode = 0;
            ushort disableWriteSupport = 0;

            // Terminal control mode counts as supported only when CoDeSys V3 is active and the
            // status query succeeds. The three status values are discarded.
            return WbcCommunication.IsCoDeSysV3Active() && WbcCommunication.GetTerminalControlModeStatus(ref type, ref terminalControlMode, ref disableWriteSupport);
        }

        /// <summary>
        /// Enables the terminal control mode.
        /// </summary>
        /// <param name="modulePos">The module position.</param>
        /// <param name="usEnableMode">The enable mode.</param>
        /// <param name="usReplaceMode">The replace mode.</param>
        /// <param name="arrReplaceData">The replacing data.</param>
        private bool EnableTerminalControlMode(uint modulePos, ushort usEnableMode, ushort usReplaceMode, byte[] arrReplaceData) {
            bool enabled = WbcCommunication.EnableTerminalControlMode(modulePos, usEnableMode, usReplaceMode, arrReplaceData);
            if (!enabled) {
                uint error = WbcCommunication.GetLastError();
                DebugOutWbcError(error);
                enabled = TryEnableTcmOnError(error, modulePos, usEnableMode, usReplaceMode, arrReplaceData);
            }
            return enabled;
        }

        private bool TryEnableTcmOnError(uint error, uint modulePos, ushort usEnableMode, ushort usReplaceMode, byte[] arrReplaceData) {
            switch (error) {
                case TcmLongDuration:
                    // While the device reports a long duration, enabling is retried every 500 ms
                    // up to 10 times, which is about 5 s. Any other error ends the retries at
                    // once.
                    for (int tryIt = 0; tryIt < 10; tryIt++) {
                        System.Threading.Thread.Sleep(500);
                        if (WbcCommunication.EnableTerminalControlMode(modulePos, usEnableMode, usReplaceMode, arrReplaceData))
                            return true;
                        if (WbcCommunication.GetLastError() != TcmLongDuration)  // that's still not an answer for us (we just waited to long)
                            return false;
                    }
                    return false;
                case CmAlreadyEnabled:
                    // If control mode is already active, it is disabled first and terminal control
                    // mode gets one more try.
                    if (!DisableControlMode())
                        return false;
                    return WbcCommunication.EnableTerminalControlMode(modulePos, usEnableMode, usReplaceMode, arrReplaceData);
                case TcmEnabledOnOtherModule:
                case TcmRejectedByPlc:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public bool CloseConnection() {
            // Shutdown order: the mailbox is stopped, the whole output image is written as zeros,
            // and the service waits WaitAfterZeroInMs. Only then is control mode released and the
            // link closed, so the outputs settle at zero first.
            StopMailBox();
            WriteOutputBytes(new byte[Settings.ProcessDataImageSize], false);
            if (WbcCommunication != null) {
                int tickCount = Environment.TickCount;
                // Waits with 1 ms sleeps. Subtracting TickCount values stays correct when the
                // counter wraps.
                do {
                    System.Threading.Thread.Sleep(1);
                } while ((Environment.TickCount - tickCount) < Settings.WaitAfterZeroInMs);
                DisableControlMode();
                WbcConnection.Disconnect();
                WbcConnection.Close();
                // Only WbcCommunication is cleared. WbcConnection keeps the closed connection
                // object.
                WbcCommunication = null;
                return true;
            }
            else if (ModbusCommunication != null) {
                int tickCount = Environment.TickCount;
                do {
                    System.Threading.Thread.Sleep(1);
                } while ((Environment.TickCount - tickCount) < Settings.WaitAfterZeroInMs);
                ModbusCommunication.Disconnect();
                ModbusCommunication = null;
                return true;
            }
            return false;
        }

        private bool DisableControlMode() {
            // Whichever of the two modes is active gets released. When plain control mode is not
            // active, terminal control mode is assumed.
            if (WbcCommunication.IsControlModeActive())
                return WbcCommunication.DisableControlMode();
            return WbcCommunication.DisableTerminalControlMode();
        }

        /// <summary>
        /// Initializes the mailbox (for sync with physical IO).
        /// </summary>
        public bool StartMailBox() {
            // Stopping first means a previous mailbox never stays subscribed to OnMailBoxEvent.
            StopMailBox();
            Mailbox = new Mbx20(Settings, this);
            Mailbox.on_MBX_Evt += OnMailBoxEvent;
            object connection;
            if (WbcCommunication != null) {
                // On WBC the control mode must be enabled before the mailbox runs over that
                // connection.
                EnableControlMode(Settings.ModulePosition);
                connection = WbcCommunication;
            }
            else if (ModbusCommunication != null)
                connection = ModbusCommunication;
            else
                return false;
            return Mailbox.InitializeConnection(connection);
        }

        /// <summary>
        /// Shuts down the mailbox communication.
        /// </summary>
        public void StopMailBox() {
            if (Mailbox != null) {
                Mailbox.on_MBX_Evt -= OnMailBoxEvent;
                Mailbox.CloseMBX();
                Mailbox = null;
            }
        }

        #region Raw IO access

        public byte[] ReadCompleteInputBytes() {
            return null;
        }

        /// <summary>
        /// Reads holding (output) registers.
        /// </summary>
        /// <param name="tableNo">The table no, needed for the WBC library to be passed down (values 0-7 downstream terminals, value 32 to 47 upstream terminals oder and values 64 or 65 for modbus).</param>
        /// <param name="startRegister">The start register.</param>
        /// <param name="count">The count.</param>
        public ushort[] ReadRegister(uint tableNo, uint startRegister, uint count) {
            try {
                if ((WbcCommunication != null || ModbusCommunication != null) &&
                     Mailbox != null && Mailbox.IsActive) {
                    // Over the mailbox the start register and count are cut to one byte each, so
                    // values above 255 wrap.
                    byte[] arrData = ModuleCommunicationService.ReadRegisterByMbx((byte)startRegister, (byte)count).ResponseData;
                    if (arrData == null)
                        return null;
                    //1 byte cmd code + 1 byte error code + n bytes requested data + 2 bytes crc (leave out!!)
                    if (arrData.Length - 1 < count * 2)
                        return null;
                    ushort[] usArrRegister = new ushort[count];
                    for (int i = 0; i < count; i++) {
                        //ignore function code and error code, leave out CRC
                        //High byte first
                        usArrRegister[i] = (ushort)(arrData[2 * i + 1] * 256 + arrData[2 * i + 2]);
                    }
                    return usArrRegister;
                }
                else if (WbcCommunication != null) {
                    ushort[] usArrRegisters = new ushort[count];
                    return WbcCommunication.ReadRegister(tableNo, startRegister, usArrRegisters) ? usArrRegisters : null;
                }
            }
            catch {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Writes holding (output) registers.
        /// </summary>
        /// <param name="tableNo">The table no, needed for the WBC library to be passed down (values 0-7 downstream terminals, value 32 to 47 upstream terminals oder and values 64 or 65 for modbus).</param>
        /// <param name="startRegister">The start register.</param>
        /// <param name="regs">The regs.</param>
        /// <returns></returns>
        public bool WriteRegister(uint tableNo, uint startRegister, ushort[] regs) {
            try {
                if ((WbcCommunication != null || ModbusCommunication != null) &&
                    Mailbox != null && Mailbox.IsActive) {
                    // Each register goes as its own mailbox write at startRegister + i, cut to one
                    // byte.
                    for (int i = 0; i < regs.Length; i++)
                        ModuleCommunicationService.WriteRegisterByMbx((byte)(startRegister + i), regs[i]);
                    return true;
                }
                else if (WbcCommunication != null) {
                    // Register 31 is written with 45054 before the data and with 0 afterwards. The
                    // data write is retried once if either earlier step failed.
                    bool bSuccess = WbcCommunication.WriteRegister(tableNo, 31, new ushort[] { 45054 });
                    bSuccess &= WbcCommunication.WriteRegister(tableNo, startRegister, regs);
                    if (!bSuccess)
                        bSuccess = WbcCommunication.WriteRegister(tableNo, startRegister, regs);
                    bSuccess &= WbcCommunication.WriteRegister(tableNo, 31, new ushort[] { 0 });
                    return bSuccess;
                }
            }
            catch {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Read the process image as input.
        /// Offsets (mailbox and user data) will be (and actually must be) provided by settings.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <param name="useMailbox">if set to <c>true</c> mailbox offsets are considered.</param>
        /// <returns></returns>
        public bool ReadInputBytes(ref byte[] bytes, bool useMailbox) {
            int iByteOffset = 0;
            bool bSuccess = false;
            // With useMailbox the mailbox start offset is added on top of the module's input byte
            // offset.
            long iOffset = Settings.ProcessDataInputByteOffset + (useMailbox ? Settings.MailboxInputStartOffset : 0);
            int extraByte = 1;
            // One word is read beyond bytes.Length/2 unless the range is even-aligned with an even
            // length. For example, 3 bytes at offset 5 read words 2 and 3, which are bytes 4 to 7.
            // A single byte always reads one word.
            if (bytes.Length != 1 && bytes.Length % 2 == 0 && iOffset % 2 == 0) {
                extraByte = 0;
            }
            ushort[] usArrRegisters = new ushort[bytes.Length / 2 + extraByte];
            byte[] wordBytes = new byte[bytes.Length + 2];
            // An odd start means the first wanted byte is the high byte of the first word read, so
            // copying starts one byte into wordBytes.
            if (iOffset % 2 != 0) {
                iByteOffset = 1;
            }

            if (WbcCommunication != null)
                bSuccess = WbcCommunication.ReadProcessInput((uint)(iOffset / 2), usArrRegisters);
            else if (ModbusCommunication != null) {
                bSuccess = ModbusCommunication.ReadInputRegisters((ushort)(iOffset / 2), ref usArrRegisters);
                System.Threading.Thread.Sleep(10); // need this or IOM update is too fast
            }

            {
                int i = 0;
                // Splits each word low byte first, matching the byte order used by
                // WriteOutputBytes. wordBytes has two spare bytes, so it always holds every word read.
                foreach (ushort usVal in usArrRegisters) {
                    wordBytes[i] = (byte)(usVal & 0xFF);
                    i++;
                    wordBytes[i] = (byte)(usVal >> 8);
                    i++;
                }
            }

            for (int i = 0; i < bytes.Length; i++) {
                bytes[i] = wordBytes[i + iByteOffset];
            }

            return bSuccess;
        }

        /// <summary>
        /// Read and write (FC 23)
        /// </summary>
        /// <param name="startReadAddress">starting read address</param>
        /// <param name="numberOfPointsToRead">number of registers to read</param>
        /// <param name="startWriteAddress">starting write address</param>
        /// <param name="data">data to write</param>
        /// <returns>returns array with read values</returns>
        public ushort[] ReadWriteFC23(ushort startReadAddress, ushort numberOfPointsToRead, ushort startWriteAddress, ushort[] data) {
            // Modbus only. This call needs an open Modbus connection.
            return ModbusCommunication.ReadWriteHoldingRegisters(startReadAddress, numberOfPointsToRead, startWriteAddress, data);
        }

        /// <summary>
        /// Reads process data output bytes
        /// </summary>
        /// <param name="byteOffset">The byte offset.</param>
        /// <param name="bytes">The bytes.</param>
        /// <returns></returns>
        public bool ReadOutputBytes(uint byteOffset, ref byte[] bytes) {
            int iByteOffset = 0;
            bool bSuccess = false;
            int extraByte = 1;
            // Same word alignment rules as ReadInputBytes, applied to an explicit output byte
            // offset.
            if (bytes.Length != 1 && bytes.Length % 2 == 0 && byteOffset % 2 == 0) {
                extraByte = 0;
            }
            ushort[] usArrRegisters = new ushort[bytes.Length / 2 + extraByte];
            byte[] wordBytes = new byte[bytes.Length + 2];
            if (byteOffset % 2 != 0) {
                iByteOffset = 1;
            }
            
            if (WbcCommunication != null) {
                lock (WbcCommunication) {
                    bSuccess = WbcCommunication.ReadProcessOutput(byteOffset / 2, usArrRegisters);
                }
            }
            else if (ModbusCommunication != null) {
                lock (ModbusCommunication) {
                    bSuccess = ModbusCommunication.ReadHoldingRegisters((ushort)(byteOffset / 2), ref usArrRegisters);
                }
            }

            int j = 0;
            foreach (ushort usVal in usArrRegisters) {
                wordBytes[j] = (byte)(usVal & 0xFF);
                j++;
                wordBytes[j] = (byte)(usVal >> 8);
                j++;
            }
            
            for (int i = 0; i < bytes.Length; i++) {
                bytes[i] = wordBytes[i + iByteOffset];
            }

            return bSuccess;
        }

        /// <summary>
        /// Write the process image as output.
        /// Offsets (mailbox and user data) will be (and actually must be) provided by settings.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <param name="useMailbox">True to use mailbox offsets, otherwise false.</param>
        public bool WriteOutputBytes(byte[] bytes, bool useMailbox) {
            // Builds 16-bit words for the write. Byte n of the image is the low byte of word n/2
            // and byte n+1 is its high byte. When the start offset is odd or the length is odd,
            // the partner bytes in the first or last word are read back first and carried over.
            // This keeps a whole-word write from changing neighbouring output bytes.
            int iByteOffset = 0;
            byte[] existingBytes;
            int i = 0;
            ushort[] usArrIOData = new ushort[bytes.Length / 2 + 1];
            long lOffset = Settings.ProcessDataOutputByteOffset + (useMailbox ? Settings.MailboxOutputStartOffset : 0);
            if (lOffset % 2 != 0)
                iByteOffset = 1;
            if (iByteOffset > 0 && bytes.Length % 2 == 0) {
                existingBytes = new byte[bytes.Length + 2];
                usArrIOData = new ushort[bytes.Length / 2 + 1];

                //read existing values first!
                ReadOutputBytes((ushort)(lOffset-1), ref existingBytes);
                //offset 1, first byte MUST be valid
                usArrIOData[0] = (ushort)((bytes[0] << 8) + existingBytes[0]);
                for (i = 1; i < (usArrIOData.Length-1); i++) {
                    usArrIOData[i] = (ushort)((bytes[2 * i] << 8) + bytes[2 * i - 1]);
                }
                // Here i equals usArrIOData.Length - 1, so 2*i-1 is the last index of bytes.
                // existingBytes[2*i+1] is the byte just after the written range.
                usArrIOData[i] = (ushort)((existingBytes[2 * i+1] << 8) + bytes[2 * i - 1]);
            }
            else if (iByteOffset > 0 && bytes.Length % 2 == 1) {
                existingBytes = new byte[bytes.Length + 1];
                usArrIOData = new ushort[bytes.Length / 2 + 1];

                //read existing values first!
                ReadOutputBytes((ushort)(lOffset - 1), ref existingBytes);
                //offset 1, first byte MUST be valid
                usArrIOData[0] = (ushort)((bytes[0] << 8) + existingBytes[0]);
                for (i = 1; i < (usArrIOData.Length); i++) {
                    usArrIOData[i] = (ushort)((bytes[2 * i] << 8) + bytes[2 * i - 1]);
                }
            }
            else if (bytes.Length % 2 != 0) {
                existingBytes = new byte[bytes.Length + 1];
                usArrIOData = new ushort[bytes.Length / 2 + 1];

                //read existing values first!
                ReadOutputBytes((ushort)lOffset, ref existingBytes);
                for (i = 0; i < (usArrIOData.Length - 1); i++) {
                    usArrIOData[i] = (ushort)((bytes[2 * i + 1] << 8) + bytes[2 * i]);
                }
                usArrIOData[i] = (ushort)((existingBytes[2 * i + 1] << 8) + bytes[2 * i]);
            }
            else {
                // Even start with even length: whole words, so nothing is read back.
                usArrIOData = new ushort[bytes.Length / 2];
                for (i = 0; i < usArrIOData.Length; i++) {
                    usArrIOData[i] = (ushort)((bytes[2 * i + 1] << 8) + bytes[2 * i]);
                }
            }
            bool bSuccess = false;
            if (WbcCommunication != null) {
                lock (WbcCommunication) {
                    // The word address is the byte offset halved, rounded down. The odd-start
                    // branches above rely on that rounding.
                    bSuccess = WbcCommunication.WriteProcessOutput((uint)lOffset / 2, usArrIOData);
                }
            }
            else if (ModbusCommunication != null) {
                lock (ModbusCommunication) {
                    // Reconnects on demand, because CloseConnection writes zeros through here on a
                    // Modbus link too.
                    if (!ModbusCommunication.IsConnected())
                        ModbusCommunication.Connect(Settings.Address);
                    bSuccess = ModbusCommunication.WriteMultipleWords((ushort)(lOffset / 2), usArrIOData);
                }
                // Keeps the same 10 ms pause that follows Modbus reads.
                System.Threading.Thread.Sleep(10);
            }
            return bSuccess;
        }

        #endregion Raw IO access

        private void DebugOutWbcError(uint error) {
            CWBCErrorInfo sErrorInfo = new CWBCErrorInfo();
            CWBCErrors wbcErrors = new CWBCErrors("de");
            wbcErrors.GetDescriptions(error, sErrorInfo);
        }
    }
}
