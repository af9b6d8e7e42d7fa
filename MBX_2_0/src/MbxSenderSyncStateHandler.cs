using System.Linq;

namespace MBX_2_0
{
    /// <summary>
    /// Sender side of the init handshake: walks RESET, LEN, MUX and PRIO config, then HOLD checks
    /// until the receiver reports ready. Each call consumes one received ACK and yields the next
    /// command.
    /// </summary>
    internal class MbxSenderSyncStateHandler
    {
        /// <summary>
        /// Internal states of synchronisation state machine
        /// </summary>
        internal enum enmSyncronisationState
        {
            //Indicates a wrong response of receiver to current sync_req. Sync will be resetted.
            TX_ERROR = 0,
            //Request Reset of Receiver Syncstate.
            TX_RESET = 1,
            //Requesting Length Config of Receiver.
            TX_LEN_CFG = 2,
            //Requesting Mux Config of Receiver.
            TX_MUX_CFG = 3,
            //Reqest Prio Config of Receiver.
            TX_PRIO_CFG = 4,
            //Send dummy HOLD_REQ and Check if SEL is 00 in response. If SEL is 00 yet, transmission can start.
            TX_SYNC_CHECK = 5,
            //Sync State of Receiver reached successfully. Stay here until other parts of MBX call PrepareForNewInitialization()
            TX_SYNC_READY = 6,
            //Unknown State
            UNKNOWN = 7
        }

        private enmSyncronisationState m_currentSyncState = enmSyncronisationState.TX_RESET;

        /// <summary>
        /// Next Sender toggle bit used in init commands (receiver ackn.)
        /// </summary>
        private bool m_bLastSentToggleStateInit = true;

        /// <summary>
        /// Receiving config for sending purpose from sender
        /// </summary>
        private MbxConfig m_Config = null;

        public MbxConfig Config
        {
            get { return m_Config; }
        }

        /// <summary>
        /// Flag indicating if synchronisation of receiver was successful.
        /// Gets reset by PrepareForNewInitialization and will be set from event cause 
        /// of sender itself. So there is no inconsistency between sync state of sender/receiver.
        /// Reset by calling PrepareForNewInitialization().
        /// </summary>
        private bool m_bSyncDone = false;

        public bool SyncDone
        {
            get { return m_bSyncDone; }
        }

        /// <summary>
        /// Validates the received sender ACK depending on current sync state. 
        /// 
        /// The ACK toggle bit must keep up to date with toggle bit field state that has been sent to receiver,
        /// else ACK is treated as invalid.
        /// </summary>
        /// <param name="SyncACK">Received ACK</param>
        /// <param name="bLastCmdAcknowleged">Reflects the required loop back state that has to be sent in next command.</param>
        /// <returns>true for valid received ACK-Data, false for invalid</returns>
        private bool ValidateInitToggleBit(byte SyncACK, out bool bLastCmdAcknowleged)
        {
            bool bResult = false;
            // Defaults to acknowledged; only an ERROR_ACK clears it. A toggle mismatch still
            // returns false regardless of this flag.
            bLastCmdAcknowleged = true;

            // HOLD_ACK1 and ERROR_ACK1 both count as a reply to a command sent with toggle 0. The
            // toggle flips only when the bit matches, so a repeated or stale ACK leaves it
            // unchanged.
            if (SyncACK == MBX_DEFINES.SYNC_ACK_HOLD_ACK1 || SyncACK == MBX_DEFINES.SYNC_ACK_ERROR_ACK1)
            {
                if (m_bLastSentToggleStateInit == false)
                {
                    bResult = true;
                    //Next loop back shall be 0
                    m_bLastSentToggleStateInit = !m_bLastSentToggleStateInit;
                }
            }
            else if (SyncACK == MBX_DEFINES.SYNC_ACK_HOLD_ACK0 || SyncACK == MBX_DEFINES.SYNC_ACK_ERROR_ACK0)
            {
                if (m_bLastSentToggleStateInit == true)
                {
                    bResult = true;
                    //Next loop back shall be 1
                    m_bLastSentToggleStateInit = !m_bLastSentToggleStateInit;
                }
            }

            //Reset the sync for next command
            if (SyncACK == MBX_DEFINES.SYNC_ACK_ERROR_ACK0 || SyncACK == MBX_DEFINES.SYNC_ACK_ERROR_ACK1)
            {
                bLastCmdAcknowleged = false;
            }

            return bResult;
        }

        /// <summary>
        /// Internal stateentry function   
        /// Applys filter code to ConfigData depending on entered state.   
        /// Prepares sender for state (i.e. inc toggle bit etc.)
        /// </summary>
        /// <param name="newState">State which shall be entered</param>
        /// <param name="ConfigData">Config data belonging to the entered state</param>
        /// <returns>Sync command of the entered state</returns>
        private MbxEnumerations.enmSyncCommand EnterNewState(enmSyncronisationState newState, out byte ConfigData)
        {
            //default
            MbxEnumerations.enmSyncCommand resultCmd = MbxEnumerations.enmSyncCommand.ERROR_REQ;

            //enter a configuration state
            switch (newState)
            {
                case (enmSyncronisationState.TX_ERROR):
                    resultCmd = MbxEnumerations.enmSyncCommand.ERROR_REQ;
                    ConfigData = 0;
                    break;
                case (enmSyncronisationState.TX_RESET):
                    resultCmd = MbxEnumerations.enmSyncCommand.RESET_REQ;
                    ConfigData = 0;
                    break;
                case (enmSyncronisationState.TX_LEN_CFG):
                    resultCmd = MbxEnumerations.enmSyncCommand.LEN_REQ;
                    ConfigData = m_Config.WindowSize;
                    break;
                case (enmSyncronisationState.TX_MUX_CFG):
                    resultCmd = MbxEnumerations.enmSyncCommand.MUX_REQ;
                    ConfigData = m_Config.Mux;
                    break;
                case (enmSyncronisationState.TX_PRIO_CFG):
                    resultCmd = MbxEnumerations.enmSyncCommand.PRIO_REQ;
                    ConfigData = m_Config.Prio;
                    break;
                case (enmSyncronisationState.TX_SYNC_CHECK):
                    resultCmd = MbxEnumerations.enmSyncCommand.HOLD_REQ;
                    ConfigData = 0;
                    break;
                case (enmSyncronisationState.TX_SYNC_READY):
                    resultCmd = MbxEnumerations.enmSyncCommand.HOLD_REQ;
                    ConfigData = 0;
                    break;
                default:
                    resultCmd = MbxEnumerations.enmSyncCommand.ERROR_REQ;
                    ConfigData = 0;
                    break;
            }
            // The state is stored only after the command is chosen, so GetState reflects the
            // command just returned.
            m_currentSyncState = newState;
            return resultCmd;
        }

        /// <summary>
        /// Also restores the initial config, undoing any step-downs made by rejected LEN, MUX or
        /// PRIO requests in the previous run.
        /// </summary>
        public void PrepareForNewInitialization(MbxConfig mbxInitialConfig)
        {
            m_bSyncDone = false;
            m_currentSyncState = enmSyncronisationState.TX_RESET;
            m_bLastSentToggleStateInit = true;
            m_Config = mbxInitialConfig;
        }

        /// <summary>
        /// Processes received SyncACK and generates next SyncCmd to send which gets returned.
        /// State changes are applied by calling private member function EnterNewState().
        /// </summary>
        /// <param name="SyncACK">Received SyncACK</param>
        /// <param name="ConfigData">Data which shall be sent together with the next SyncCmd, which gets returned going on.</param>
        /// <returns>Next SyncCmd</returns>
        public byte GetNextSyncCMD(byte SyncACK, out byte ConfigData)
        {
            MbxEnumerations.enmSyncCommand resultCMD = MbxEnumerations.enmSyncCommand.RESET_REQ;
            ConfigData = 0;
            bool bLastCmdAcknowleged = false;
            enmSyncronisationState nextState = m_currentSyncState;

            switch (m_currentSyncState)
            {
                case (enmSyncronisationState.TX_RESET):

                    // In reset, only ACK value 2 lets the sequence move on; anything else repeats
                    // RESET_REQ.
                    if (SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.RESET_ACK)
                    {
                        //Indicate start of init cfg with toggle bit for ACK == 0
                        m_bLastSentToggleStateInit = true;
                        // A window at or below MIN_WINDOWSIZE skips all config requests and goes
                        // straight to the HOLD check.
                        if (m_Config.WindowSize > MBX_DEFINES.MIN_WINDOWSIZE)
                        {
                            nextState = enmSyncronisationState.TX_LEN_CFG;
                        }
                        else
                        {
                            nextState = enmSyncronisationState.TX_SYNC_CHECK;
                        }
                    }
                    else
                    {
                        nextState = enmSyncronisationState.TX_RESET;
                    }
                    break;
                case (enmSyncronisationState.TX_LEN_CFG):
                    if (ValidateInitToggleBit(SyncACK, out bLastCmdAcknowleged))
                    {
                        if (bLastCmdAcknowleged == false)
                        {
                            resultCMD = MbxEnumerations.enmSyncCommand.LEN_REQ;
                            //Parameter has been rejected => request next smaller value
                            ConfigData = (byte)(m_Config.WindowSize - 1);
                            m_Config = new MbxConfig(m_Config.Prio, m_Config.Mux, ConfigData);

                            // Below 2 the length cannot go lower, so the sequence ends in
                            // TX_ERROR.
                            if (ConfigData < 2)
                            {
                                //Unfortunately, there is no way of resetting
                                //the receiver length configuration. So we have
                                //to stop here. An error response will be generated
                                //by the receiver with the next command.
                                nextState = enmSyncronisationState.TX_ERROR;
                            }
                        }
                        else
                        {
                            //Parameter has been acknowleged
                            nextState = enmSyncronisationState.TX_MUX_CFG;
                        }
                    }
                    else
                    {
                        //Received Sync Data is invalid
                        //Retransmit currentToggle bit with selector 00 (LEN)
                        resultCMD = MbxEnumerations.enmSyncCommand.LEN_REQ;
                        ConfigData = m_Config.WindowSize;
                    }
                    break;
                case (enmSyncronisationState.TX_MUX_CFG):
                    if (ValidateInitToggleBit(SyncACK, out bLastCmdAcknowleged))
                    {
                        if (bLastCmdAcknowleged == false)
                        {
                            resultCMD = MbxEnumerations.enmSyncCommand.MUX_REQ;
                            //Parameter has been rejected => request next smaller value
                            ConfigData = (byte)(m_Config.Mux - 1);
                            m_Config = new MbxConfig(m_Config.Prio, ConfigData, m_Config.WindowSize);

                            // Mux stops at 1 channel: stepping down from 1 gives 0 and ends in
                            // TX_ERROR.
                            if (ConfigData < 1)
                            {
                                //same situation as LEN_REQ
                                nextState = enmSyncronisationState.TX_ERROR;
                            }
                        }
                        else
                        {
                            //Parameter has been acknowleged
                            nextState = enmSyncronisationState.TX_PRIO_CFG;
                        }
                    }
                    else
                    {
                        //Received Sync Data is invalid
                        //Retransmit currentToggle bit with selector 00 (MUX)
                        resultCMD = MbxEnumerations.enmSyncCommand.MUX_REQ;
                        ConfigData = m_Config.Mux;
                    }
                    break;
                case (enmSyncronisationState.TX_PRIO_CFG):
                    if (ValidateInitToggleBit(SyncACK, out bLastCmdAcknowleged))
                    {
                        if (bLastCmdAcknowleged == false)
                        {
                            resultCMD = MbxEnumerations.enmSyncCommand.PRIO_REQ;
                            //Parameter has been rejected => request next smaller value
                            ConfigData = (byte)(m_Config.Prio - 1);
                            m_Config = new MbxConfig(ConfigData, m_Config.Mux, m_Config.WindowSize);

                            // Priority stops at 1 level: stepping down from 1 gives 0 and ends in
                            // TX_ERROR.
                            if (ConfigData < 1)
                            {
                                //same situation as LEN_REQ
                                nextState = enmSyncronisationState.TX_ERROR;
                            }
                        }
                        else
                        {
                            //Parameter has been acknowleged
                            nextState = enmSyncronisationState.TX_SYNC_CHECK;
                        }
                    }
                    else
                    {
                        //Received Sync Data is invalid
                        //Retransmit currentToggle bit with selector 00 (PRIO)
                        resultCMD = MbxEnumerations.enmSyncCommand.PRIO_REQ;
                        ConfigData = m_Config.Prio;
                    }
                    break;
                case (enmSyncronisationState.TX_SYNC_CHECK):
                    // Only ACK value 1 means the receiver is ready. Any other value keeps sending
                    // HOLD_REQ.
                    if (SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.HOLD_ACK)
                    {
                        m_bSyncDone = true;
                        nextState = enmSyncronisationState.TX_SYNC_READY;
                    }
                    else
                    {
                        //Sync not ready yet => send next Hold until sync ready
                        resultCMD = MbxEnumerations.enmSyncCommand.HOLD_REQ;
                    }
                    break;
                case (enmSyncronisationState.TX_SYNC_READY):
                    // Once ready, each further ACK 1 keeps sending HOLD_REQ. Any other value
                    // leaves ready and enters TX_ERROR.
                    if (SyncACK == (byte)MbxEnumerations.enmSyncAcknowledge.HOLD_ACK)
                    {
                        m_bSyncDone = true;
                        resultCMD = MbxEnumerations.enmSyncCommand.HOLD_REQ;
                    }
                    else
                    {
                        //This shouldn`t be reached.
                        nextState = enmSyncronisationState.TX_ERROR;
                    }
                    break;
                // TX_ERROR has no exit here. It keeps returning ERROR_REQ with data 0 until
                // PrepareForNewInitialization is called.
                case (enmSyncronisationState.TX_ERROR):
                    //Can't set toggle bit to one again, so we have to stop here.
                    //Let the receiver know that we have detected an error.
                    resultCMD = MbxEnumerations.enmSyncCommand.ERROR_REQ;
                    break;

                default:
                    //Unkown State
                    nextState = enmSyncronisationState.TX_RESET;
                    break;
            }

            //State has changed -> prepare data
            if (nextState != m_currentSyncState)
            {
                resultCMD = EnterNewState(nextState, out ConfigData);
            }

            return (byte)resultCMD;
        }

        /// <summary>
        /// Returns current sync state of handler
        /// </summary>
        /// <returns>Current sync state</returns>
        public enmSyncronisationState GetState()
        {
            return m_currentSyncState;
        }
    }
}
