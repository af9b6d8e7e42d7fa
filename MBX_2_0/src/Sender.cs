using System;
using System.Collections;
using System.Collections.Generic;

namespace MBX_2_0
{
    internal class Sender
    {

        /// <summary>
        /// Raised when a fragment has been sent and acknowledged by the receiver
        /// </summary>
        internal DLGFragment_EVT on_Fragment_Send_Evt;

        #region Params

        #region Synchronization const Data
        /// <summary>
        /// First config of parameters, we`d like to cfg. 
        /// </summary>
        private MbxConfig m_InitialConfiguration;

        /// <summary>
        /// Gets the current config of MailBox which is used.
        /// </summary>
        public MbxConfig Config
        {
            get { return m_Synchronizator.Config; }
        }
        #endregion

        /// <summary>
        /// Manages priority list which gets filled by messages on AddToFIFO call
        /// </summary>
        private SenderPriorityList m_lstPriorities = null;

        /// <summary>
        /// Guards m_lstPriorities, which AfterInit and PrepareForNewInitialization replace.
        /// </summary>
        private readonly object m_objLock = new object();

        /// <summary>
        /// Last PrioState Toggle
        /// </summary>
        private bool m_bToggleStatePrioSwitch = true;

        /// <summary>
        /// Current priority, set by IsPrioSwitched() and used 
        /// in CheckReceivedHandshakeByte()
        /// </summary>
        private int m_iCurrentPrio = 0;

        /// <summary>
        /// Synchronizator which will be used to do synchronization of our interface. 
        /// </summary>
        private MbxSenderSyncStateHandler m_Synchronizator = new MbxSenderSyncStateHandler();


        #endregion

        #region Methods


        internal Sender(MbxConfig mbxCfgInitial)
        {
            m_lstPriorities = new SenderPriorityList(1,1,1);

            //Save initial configuration to ensure that this stuff is neccessary.
            m_InitialConfiguration = mbxCfgInitial;
        }

        /// <summary>
        /// Adds a Message to FIFO Redundance-Layer-Priority queues
        /// </summary>
        /// <param name="mbxMessage"> Message to add</param>
        /// <returns>true on success, false otherwise</returns>
        internal bool AddToFIFO(MbxMessage mbxMessage)
        {
            //default
            bool bResult = false;

            //always do range check
            if (m_Synchronizator.Config.WindowSize <= MBX_DEFINES.MIN_WINDOWSIZE)
            {
                return false;
            }

            lock (m_objLock)
            {
                //Put Message into selected Queue
                bResult = m_lstPriorities.EnqueMessage(mbxMessage);
            }

            return bResult;
        }

        public void AfterInit()
        {
            lock (m_objLock)
            {
                m_lstPriorities = new SenderPriorityList(m_Synchronizator.Config.Prio, m_Synchronizator.Config.Mux, m_Synchronizator.Config.WindowSize - MbxMessage.FRAGMENT_HEADER_BYTES);
            }
        }

        /// <summary>
        /// Send fragment to receiver
        /// </summary>
        /// <param name="DataToSend">Get the data which should be sent</param>
        /// <returns>Priority of the sent fragment, negative if nothing to send</returns>
        internal int SendFragment(out byte[] DataToSend)
        {
            // The buffer is sized from the current config, so sending must follow AfterInit for
            // the payload to fit.
            DataToSend = new byte[m_Synchronizator.Config.WindowSize];

            DataToSend[0] = 0x01;

            int byteHeaderBlockPosition = 0;
            int byteFragmentBlockPosition = 1;

            int iPrio = -1;

            lock (m_objLock)
            {
                iPrio = m_lstPriorities.GetHighestNonVoidPriority();

                if (iPrio < 0)
                {
                    return iPrio;
                }

                // Select mux stream which shall be sent to receiver
                byte byNextMuxChannel = ((SenderPriority)(m_lstPriorities.GetPriorityByPriorityId(iPrio))).DetermineNextNonEmptyMuxChannel();

                // This channel is not guaranteed to be non-empty. GetFirst is expected to return a
                // fragment because a non-empty priority was chosen.
                MuxChannelSender currentMuxChannel = (MuxChannelSender)(m_lstPriorities.GetPriorityByPriorityId(iPrio)).GetMuxChannelById(byNextMuxChannel);

                currentMuxChannel.GetFirst().FragmentBytes.CopyTo(DataToSend, byteFragmentBlockPosition);

                // Uses the same header layout the receiver parses: 8 marks data, the toggle goes
                // in bit 2, the channel in bits 0-1.
                DataToSend[byteHeaderBlockPosition] = (byte)(8 + (System.Convert.ToInt32(currentMuxChannel.CurrentToggleBit) << 2) + byNextMuxChannel);
            }

            return iPrio;
        }

        /// <summary>
        ///     Gets called by receive method of MailBox
        /// </summary>
        /// <param name="byReceivedHandshakeByte">Last received Handshake byte</param>
        /// <param name="Message">out:Complete Fragment -> if !=null a message is ready to dequeue by MBX_Layer</param>
        /// <returns>
        ///     <para>true  - Message ready to dequeue,</para> 
        ///	    <para>false - Not yet</para>
        /// </returns>
        internal bool CheckReceivedHandshakeByte(byte byReceivedHandshakeByte, out MbxMessage Message)
        {
            Message = null;

            bool bResult = false;

            byte[] arrReceivedHandshakeByte = new byte[1];
            arrReceivedHandshakeByte[0] = byReceivedHandshakeByte;
            BitArray receivedBits = new BitArray(arrReceivedHandshakeByte);

            // Bit 3 clear means this is not a data handshake, so it is ignored.
            if (receivedBits[3] == false)
            {
                return bResult;
            }

            byte byChannel = (byte)(byReceivedHandshakeByte & 0x03);
            bool bCurrentToggleBit = receivedBits[2];

            //do the data confirmation if handshake is okay
            lock (m_objLock)
            {
                // Confirms against the priority last accepted in IsPrioSwitched, not the one used
                // by SendFragment.
                MbxMuxChannelBase currentMuxChannel = m_lstPriorities.GetPriorityByPriorityId(m_iCurrentPrio).GetMuxChannelById(byChannel);

                if (!currentMuxChannel.ConfirmLastAction(bCurrentToggleBit))
                {
                    return bResult;

                } else {
                    //Indicate that fragment has been sent and acknowledged by receiver
                    if (on_Fragment_Send_Evt != null)
                    {
                        //send event
                        Fragment frg = ((MuxChannelSender)currentMuxChannel).GetLastHandledFragment();
                        on_Fragment_Send_Evt(MbxEnumerations.enmDirection.SENT, frg);
                    }

                    Message = m_lstPriorities.GetPriorityByPriorityId(m_iCurrentPrio).GetLastMessage();
                    
                    if (Message!=null)
                    {
                        bResult = true;
                    }
                }
            }

            return bResult;
        }


        /// <summary>
        /// Called by the radio interface to indicate prio has been switched
        /// </summary>
        /// <param name="bySenderInNibble">Received sync acknowledge</param>
        /// <param name="Prio">Number of Prio</param>
        /// <returns>[true] - Prio has been switched to now [Prio]</returns>
        internal bool IsPrioSwitched(byte bySenderInNibble, int Prio)
        {
            bool bResult = false;

            // Accepts the switch only when the HOLD ACK matches the expected toggle. Any ACK0 or
            // ACK1, including an error, then sets the next expected toggle.
            if (((bySenderInNibble == MBX_DEFINES.SYNC_ACK_HOLD_ACK0) && m_bToggleStatePrioSwitch)
                || ((bySenderInNibble == MBX_DEFINES.SYNC_ACK_HOLD_ACK1) && (!m_bToggleStatePrioSwitch)))
            {
                bResult = true;
                m_iCurrentPrio = Prio;
            }

            if ((bySenderInNibble == MBX_DEFINES.SYNC_ACK_HOLD_ACK0) || (bySenderInNibble == MBX_DEFINES.SYNC_ACK_ERROR_ACK0))
            {
                m_bToggleStatePrioSwitch = false;
            }
            else if ((bySenderInNibble == MBX_DEFINES.SYNC_ACK_HOLD_ACK1) || (bySenderInNibble == MBX_DEFINES.SYNC_ACK_ERROR_ACK1))
            {
                m_bToggleStatePrioSwitch = true;
            }

            return bResult;
        }


        /// <summary>
        ///     Configures the object for synchronisation
        /// </summary>
        public void PrepareForNewInitialization()
        {
            m_Synchronizator.PrepareForNewInitialization(m_InitialConfiguration);
            lock (m_objLock)
            {
                m_lstPriorities = new SenderPriorityList(1, 1, 1);
            }
        }

        /// <summary>
        ///		Returns SyncCMD which needs to be sent to receiver
        /// </summary>
        /// <param name="SyncACK">Last SyncACK which has been received</param>
        /// <param name="ConfigData">param out ConfigData</param>
        /// <returns>SyncCMD (nible) with configdata attached</returns>
        public byte GetNextSyncCMD(byte SyncACK, out byte ConfigData) 
        {
          return m_Synchronizator.GetNextSyncCMD(SyncACK, out ConfigData);
        }

        internal MbxSenderSyncStateHandler.enmSyncronisationState GetState()
        {
            return m_Synchronizator.GetState();
        }

        public bool SyncDone
        {
            get { return m_Synchronizator.SyncDone; }
        }
        #endregion
    }
}
