using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MBX_2_0
{
    internal delegate void DLGFragment_EVT(MbxEnumerations.enmDirection Direction, Fragment Fragment);

    public delegate void DLGMBX_EVT(MailboxEvent MBX_Evt_Obj);

    internal class Receiver
    {

        #region Params

        internal DLGFragment_EVT on_Fragment_Received_Evt;

        #region Synchronization const Data
        /// <summary>
        /// First config of parameters, we`d like to cfg.
        /// </summary>
        private MbxConfig m_InitialConfiguration;

        /// <summary>
        /// Gets the current config of MailBox which is used.
        /// </summary>
        internal MbxConfig Config
        {
            get { return m_rcvSyncHanlder.Config; }
        }
        #endregion

        /// <summary>
        ///  Iterator for sending a whole set of fragments over mux channels
        /// </summary>
        private ReceiverPriorityList m_lstPriorites = null;

        /// <summary>
        /// LastToggleBit used for prio. switch received
        /// Receiving is okay, because, Sending works in a way that we 
        /// just have to inc our actual sent plus adjust toggle state.
        /// </summary>
        private bool m_bToggleStatePrioSwitch = true;

      
        /// <summary>
        /// Synchronizator which will be used to do synchronization of our Receiver.
        /// </summary>
        private MbxReceiverSyncStateHandler m_rcvSyncHanlder = new MbxReceiverSyncStateHandler();
        #endregion

        #region Methods
        /// <summary>
        /// A 1×1×1 list is a placeholder until AfterInit replaces it with the negotiated sizes.
        /// </summary>
        internal Receiver(MbxConfig mbxCfgInitial)
        {
            //The final configuration is only known after synchronisation,
            //so a minimal priority list is used until AfterInit() is called.
            m_lstPriorites = new ReceiverPriorityList(1, 1, 1);

            //Save initial configuration to ensure that this stuff is neccessary.
            m_InitialConfiguration = mbxCfgInitial;

        }


        /// <summary>
        /// Gets the synchronization acknowledge which has to be send.
        /// Don`t forget to call GetState() to check wether we should do reset to initial state and to check if 
        /// we`re done or if we have to synchronize again.   
        /// </summary>
        /// <param name="SyncCMD">Last synchroization commane</param>
        /// <param name="receivedData">Data transfered by sync operation</param>
        /// <returns></returns>
        internal byte GetNextSyncACK(byte SyncCMD, byte receivedData)
        {
            return m_rcvSyncHanlder.GetNextSyncACK(SyncCMD, receivedData);
        }

        internal MbxReceiverSyncStateHandler.enmSyncronisationState GetState()
        {
            return m_rcvSyncHanlder.GetState();
        }

        /// <summary>
        ///     Configures the object for synchronisation
        /// </summary>
        public void PrepareForNewInitialization()
        {
            m_rcvSyncHanlder.PrepareForNewInitialization(m_InitialConfiguration);

            m_lstPriorites = new ReceiverPriorityList(1, 1, 1);
        }

        public bool SyncDone
        {
            get { return m_rcvSyncHanlder.SyncDone; }
        }

        /// <summary>
        /// Called after intialization was done successfully
        /// Sets configuration of my queues etc.
        /// </summary>
        public void AfterInit()
        {
            // The lock is taken on the old list object, which this assignment then replaces. Other
            // code locking on the field may hold a different object.
            lock (m_lstPriorites)
            {
                // Fragment payload size is the window minus the header bytes.
                m_lstPriorites = new ReceiverPriorityList(m_rcvSyncHanlder.Config.Prio, m_rcvSyncHanlder.Config.Mux, m_rcvSyncHanlder.Config.WindowSize - MbxMessage.FRAGMENT_HEADER_BYTES);
            }
        }

        /// <summary>
        /// Returns sent toggle bit.
        /// </summary>
        /// <param name="PrioRequested">Requested Priority by sender.</param>
        /// <returns>Received prio</returns>
        internal byte SwitchPrio(int PrioRequested)
        {
            byte sync_aknkowledge = 0;

            if (PrioRequested < m_rcvSyncHanlder.Config.Prio)
            {
                if (m_bToggleStatePrioSwitch == true)
                    sync_aknkowledge = MBX_DEFINES.SYNC_ACK_HOLD_ACK0;
                else
                    sync_aknkowledge = MBX_DEFINES.SYNC_ACK_HOLD_ACK1;
            }
            else
            {
                if (m_bToggleStatePrioSwitch == true)
                    sync_aknkowledge = MBX_DEFINES.SYNC_ACK_ERROR_ACK0;
                else
                    sync_aknkowledge = MBX_DEFINES.SYNC_ACK_ERROR_ACK1;
            }

            //toggle toggle state
            m_bToggleStatePrioSwitch = !m_bToggleStatePrioSwitch;

            return sync_aknkowledge;
        }

      
        /// <summary>
        ///     Adds a received fragment to defragmentation queues
        /// </summary>
        /// <param name="arrReceivedBytes">
        ///     Received bytes, first byte is the header.
        /// </param>
        /// <param name="Priority">
        ///		Priority the fragment belongs to.
        /// </param>
        /// <returns>List of defragmented messages.</returns> 
        internal List<MbxMessage> ReceiveFragment(byte[] arrReceivedBytes, int Priority, out byte byHSBToSend)
        {
            List<MbxMessage> rcvdList = new List<MbxMessage>();
            byHSBToSend = 0;

            // Header byte layout: bit 3 is set for data, bit 2 is the toggle, and bits 0-1 select
            // the mux channel, so at most 4 channels can be addressed.
            byte MuxChannelSelector = (byte)(arrReceivedBytes[0] & 0x03);   //Last 2 bits of sync_nibble

            //BitArray Array with dont care (remaining bytes)
            BitArray receivedBits = new BitArray(arrReceivedBytes);

            //Toggle Bit is the 3rd bit of Header block
            bool bReceivedToggleBit = receivedBits[2];
            bool nextReceiverToggleBit = false;

            byte[] fragmentData = new byte[m_rcvSyncHanlder.Config.WindowSize -1];

            //get the m_Config.Window size - 1 Bytes from Data
            for (int i = 0; i < m_rcvSyncHanlder.Config.WindowSize - 1; i++)
            {
                fragmentData[i] = arrReceivedBytes[i + 1];
            }

            Fragment frag = new Fragment(fragmentData);


            if (((ReceiverPriority)m_lstPriorites.GetPriorityByPriorityId(Priority)).EnqueDataBytes(MuxChannelSelector, bReceivedToggleBit, frag))
            {
                if (on_Fragment_Received_Evt != null)
                {
                    on_Fragment_Received_Evt(MbxEnumerations.enmDirection.RECEIVED, frag);
                }
                rcvdList = ((ReceiverPriority)m_lstPriorites.GetPriorityByPriorityId(Priority)).GetReceivedMessages();
            }
            // The handshake is sent even when the fragment was rejected, so the sender sees the
            // unchanged toggle and resends.
            nextReceiverToggleBit = ((MuxChannelReceiver)m_lstPriorites.GetPriorityByPriorityId(Priority).GetMuxChannelById(MuxChannelSelector)).GetReceiverAknowledgeToggleBit();

            //Send Handshake
            byHSBToSend = (byte)(8 + (Convert.ToInt32(nextReceiverToggleBit)<<2) + MuxChannelSelector);

            return rcvdList;
        }



        #endregion

    }
}
