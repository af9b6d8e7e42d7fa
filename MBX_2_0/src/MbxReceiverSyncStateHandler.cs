/*
 * Answers the receiver side of the mailbox sync handshake, one command at a time.
 * PrepareForNewInitialization must run first: it sets the configured ceilings and rewinds to
 * RX_RESET. Each GetNextSyncACK call either repeats the cached acknowledge for an unchanged
 * command/data pair or passes the pair to EnterNewState. That method walks the RESET, LEN, MUX,
 * PRIO and SYNC_READY states and narrows window size, mux and priority. SyncDone turns true once a
 * hold-type request is answered in RX_SYNC_READY.
 */
namespace MBX_2_0
{
    class MbxReceiverSyncStateHandler
    {
        internal enum enmSyncronisationState
        {
            RX_ERROR = 0,
            RX_RESET = 1,
            RX_LEN_CFG = 2,
            RX_MUX_CFG = 3,
            RX_PRIO_CFG = 4,
            RX_SYNC_READY = 5,
            UNKNOWN = 6,
        };

        private MbxConfig m_Config;
        /// <summary>
        /// Selects the 0 or 1 form of the next positive or negative acknowledge; it starts true, so
        /// the first one is ACK_0 or NACK_0.
        /// </summary>
        private bool m_bToggleStateSync = true;
        /// <summary>
        /// Command and data of the last processed request, used to spot a repeated request.
        /// </summary>
        private byte m_byLastConfigByte = 0;
        private byte m_byLastRequestByte = 0;

        /// <summary>
        /// Acknowledge sent for the last processed request, returned again while the same request
        /// repeats.
        /// </summary>
        private MbxEnumerations.enmSyncAcknowledge m_LastSyncACK = MbxEnumerations.enmSyncAcknowledge.PREPARE;
        private enmSyncronisationState m_currentSyncState = enmSyncronisationState.RX_RESET;
        private bool m_bSyncDone = false;

        public MbxReceiverSyncStateHandler()
        {
        }

        public MbxConfig Config
        {
            get { return m_Config; }
        }

        public bool SyncDone
        {
            get { return m_bSyncDone; }
        }

        /// <summary>
        /// Picks ACK or NACK from isPositive and the 0 or 1 form from the toggle, then flips the
        /// toggle whichever was sent. Two positive answers give ACK_0 (0x04), then ACK_1 (0x06); a
        /// negative then a positive answer give NACK_0, then ACK_1.
        /// </summary>
        private MbxEnumerations.enmSyncAcknowledge GetNextAcknowledge(bool isPositive)
        {
            MbxEnumerations.enmSyncAcknowledge nextAcknowledge = MbxEnumerations.enmSyncAcknowledge.INVALID;

            if (m_bToggleStateSync)
            {
                if (isPositive)
                {
                    nextAcknowledge = MbxEnumerations.enmSyncAcknowledge.ACK_0;
                }
                else
                {
                    nextAcknowledge = MbxEnumerations.enmSyncAcknowledge.NACK_0;
                }
            }
            else
            {
                if (isPositive)
                {
                    nextAcknowledge = MbxEnumerations.enmSyncAcknowledge.ACK_1;
                }
                else
                {
                    nextAcknowledge = MbxEnumerations.enmSyncAcknowledge.NACK_1;
                }

            }
            m_bToggleStateSync = !m_bToggleStateSync;
            return nextAcknowledge;
        }

        /// <summary>
        /// Runs one step of the state machine for the given state and command and writes a new
        /// config back through mbxConfig. GetNextSyncACK passes m_Config itself, so Config inside
        /// the switch reads values already accepted by earlier steps. An accepted smaller window,
        /// mux or priority therefore becomes the ceiling for later requests of that kind.
        /// </summary>
        private MbxEnumerations.enmSyncAcknowledge EnterNewState(enmSyncronisationState currentState, byte receivedData, MbxEnumerations.enmSyncCommand cmdReceived, ref MbxConfig mbxConfig, out enmSyncronisationState nextState)
        {
            //Inits
            MbxEnumerations.enmSyncAcknowledge ackToReturn = MbxEnumerations.enmSyncAcknowledge.INVALID;
            enmSyncronisationState newState = currentState;
            // Working copies start from the current config, so branches that accept nothing leave
            // all three values unchanged.
            byte tmpPrio = mbxConfig.Prio;
            byte tmpMux = mbxConfig.Mux;
            byte tmpWindowSize = mbxConfig.WindowSize;
            // Cleared on every step, so SyncDone stays true only while the latest request was a
            // hold-type request answered in RX_SYNC_READY.
            m_bSyncDone = false;

            switch (currentState)
            {
                // RESET_REQ answers RESET_ACK and stays here, and an unrelated command answers
                // PREPARE. LEN_REQ or NO_DATA_REQ only switch to RX_LEN_CFG and leave the answer
                // to the replay in that state.
                case enmSyncronisationState.RX_RESET:

                    if (cmdReceived == MbxEnumerations.enmSyncCommand.RESET_REQ)
                    {
                        ackToReturn = MbxEnumerations.enmSyncAcknowledge.RESET_ACK;
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.LEN_REQ)
                    {
                        newState = enmSyncronisationState.RX_LEN_CFG;   //goto CFG without user input                        
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.NO_DATA_REQ)
                    {
                        newState = enmSyncronisationState.RX_LEN_CFG;   //goto CFG with only first NO_DATA input                        
                    }
                    else
                    {
                        ackToReturn = MbxEnumerations.enmSyncAcknowledge.PREPARE;
                    }

                    break;
                case enmSyncronisationState.RX_LEN_CFG:

                    if (cmdReceived == MbxEnumerations.enmSyncCommand.LEN_REQ)
                    {
                        // A requested window up to the current window is accepted; a larger one
                        // gets a negative acknowledge and keeps the old value. With window 2, data
                        // 2 gives ACK_0 at the first answer and data 3 gives NACK_0.
                        if (receivedData <= Config.WindowSize)
                        {
                            tmpWindowSize = receivedData;
                            ackToReturn = GetNextAcknowledge(true);
                        }
                        else if (receivedData > Config.WindowSize)
                        {
                            ackToReturn = GetNextAcknowledge(false);
                        }
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.NO_DATA_REQ)
                    {
                        ackToReturn = GetNextAcknowledge(true);
                        // NO_DATA_REQ always succeeds and forces the window to 1.
                        tmpWindowSize = 1;        //use minimum if no data is needed
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.MUX_REQ)
                    {
                        newState = enmSyncronisationState.RX_MUX_CFG;
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.PRIO_REQ)
                    {
                        newState = enmSyncronisationState.RX_PRIO_CFG;
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.HOLD_REQ)
                    {
                        newState = enmSyncronisationState.RX_SYNC_READY;
                    }
                    else
                    {
                        newState = enmSyncronisationState.RX_ERROR;
                    }

                    break;
                case enmSyncronisationState.RX_MUX_CFG:

                    if (cmdReceived == MbxEnumerations.enmSyncCommand.MUX_REQ)
                    {
                        if (receivedData <= Config.Mux)
                        {
                            tmpMux = receivedData;
                            ackToReturn = GetNextAcknowledge(true);
                        }
                        if (receivedData > Config.Mux)
                        {
                            ackToReturn = GetNextAcknowledge(false);
                        }
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.PRIO_REQ)
                    {
                        newState = enmSyncronisationState.RX_PRIO_CFG;
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.HOLD_REQ)
                    {
                        newState = enmSyncronisationState.RX_SYNC_READY;
                    }
                    else
                    {
                        newState = enmSyncronisationState.RX_ERROR;
                    }

                    break;
                case enmSyncronisationState.RX_PRIO_CFG:

                    if (cmdReceived == MbxEnumerations.enmSyncCommand.PRIO_REQ)
                    {
                        if (receivedData <= Config.Prio)
                        {
                            tmpPrio = receivedData;
                            ackToReturn = GetNextAcknowledge(true);
                        }
                        if (receivedData > Config.Prio)
                        {
                            ackToReturn = GetNextAcknowledge(false);
                        }
                    }
                    else if (cmdReceived == MbxEnumerations.enmSyncCommand.HOLD_REQ)
                    {
                        newState = enmSyncronisationState.RX_SYNC_READY;
                    }
                    else
                    {
                        newState = enmSyncronisationState.RX_ERROR;
                    }

                    break;
                case enmSyncronisationState.RX_SYNC_READY:
                    // A hold, invalid, no-data or length request completes the sync; any other
                    // command moves to RX_ERROR.
                    if (cmdReceived == MbxEnumerations.enmSyncCommand.HOLD_REQ
                        || cmdReceived == MbxEnumerations.enmSyncCommand.INVALID
                        || cmdReceived == MbxEnumerations.enmSyncCommand.NO_DATA_REQ
                        || cmdReceived == MbxEnumerations.enmSyncCommand.LEN_REQ
                        )
                    {
                        ackToReturn = MbxEnumerations.enmSyncAcknowledge.HOLD_ACK;                        
                        m_bSyncDone = true;
                    }
                    else
                    {
                        newState = enmSyncronisationState.RX_ERROR;
                    }

                    break;
                // RX_ERROR changes no state and answers INVALID to every command until
                // PrepareForNewInitialization resets it.
                case enmSyncronisationState.RX_ERROR:
                    break;
                // A state outside the enum falls back to RX_RESET, and the replay below then
                // handles the command there.
                default: newState = enmSyncronisationState.RX_RESET;
                    break;
            }

            mbxConfig = new MbxConfig(tmpPrio, tmpMux, tmpWindowSize);
            // When the state changed, the same command and data are replayed in the new state, so
            // one request can both move the machine and get its answer. The replay's acknowledge
            // replaces this step's. For example, LEN_REQ with data 2 in RX_RESET moves to
            // RX_LEN_CFG and is answered ACK_0 there.
            nextState = newState;

            //recursivly return next acknowledge
            if (newState != currentState)
            {
                //  we will lose: INVALID returns             
                ackToReturn = EnterNewState(newState, receivedData, cmdReceived, ref mbxConfig, out nextState);
            }

            // Records the final state of the whole replay chain, so the next request starts from
            // it.
            m_currentSyncState = nextState;

            return ackToReturn;
        }

        public enmSyncronisationState GetState()
        {
            return m_currentSyncState;
        }

        /// <summary>
        /// Entry point for each received sync command nibble and its data byte; returns the
        /// acknowledge as a byte. Config must already be set by PrepareForNewInitialization,
        /// because EnterNewState reads its values.
        /// </summary>
        public byte GetNextSyncACK(byte SyncCMD, byte receivedData)
        {
            //inits
            enmSyncronisationState dummyNextState = m_currentSyncState;
            // A value with no named command still casts and falls into each state's fallback
            // branch.
            MbxEnumerations.enmSyncCommand currentCommand = (MbxEnumerations.enmSyncCommand)SyncCMD;
            MbxEnumerations.enmSyncAcknowledge lastACK = MbxEnumerations.enmSyncAcknowledge.PREPARE;

            //repeat the last acknowledge until the next command
            if (m_byLastConfigByte == receivedData && m_byLastRequestByte == SyncCMD)
            {
                // The cached pair starts as 0/0 with PREPARE, so a first request of INVALID with
                // data 0 answers PREPARE without entering the state machine.
                return (byte)m_LastSyncACK;
            }

            // State, config and toggle advance only here, for a pair that differs from the
            // previous one.
            lastACK = EnterNewState(m_currentSyncState, receivedData, currentCommand, ref m_Config, out dummyNextState);
            m_byLastRequestByte = SyncCMD;
            m_byLastConfigByte = receivedData;
            m_LastSyncACK = lastACK;
            return (byte)lastACK;
        }

        /// <summary>
        /// Sets the ceilings for window size, mux and priority, and restarts negotiation from
        /// RX_RESET with the toggle back on the 0 form. The cached last request and acknowledge are
        /// kept as they are.
        /// </summary>
        public void PrepareForNewInitialization(MbxConfig mbxInitialConfig)
        {
            m_bSyncDone = false;
            m_currentSyncState = enmSyncronisationState.RX_RESET;
            m_bToggleStateSync = true;
            m_Config = mbxInitialConfig;

        }
    }
}
