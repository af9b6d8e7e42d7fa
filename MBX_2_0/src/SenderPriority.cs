using System;
using System.Collections.Generic;
using System.Linq;

namespace MBX_2_0
{
    /// <summary>
    /// Class used to proceed mutliplexing of defragmented messages.
    /// This object is the first level of this method. It consists of
    /// multiple MuxChannelObjects which are instanciated according 
    /// to the configuration parameter for Mux channel
    /// </summary>
    internal class SenderPriority:MbxPriorityBase
    {
        #region Members

        /// <summary>
        /// Holds the last handled message.
        /// Needed by LastHandledFragments of my 
        /// MuxChannels to hand over handled messages.
        /// </summary>
        private MbxMessage m_lastHandledMessage = null;

        /// <summary>
        /// Indicates the last Sending channel,
        /// so a round robin scheduling can be done if
        /// other channel is empty or channel is held
        /// </summary>
        private byte m_byLastSendingChannel = 0;

       

        #endregion

        #region Methods

        public void NotifyLastHandledMessage(MbxMessage msg)
        {
            m_lastHandledMessage = msg;
        }

        /// <summary>
        /// Switches to the next Sending Channel.
        /// </summary>
        private void SetNextSendingChannel()
        {
            // Advances the channel index with wraparound. Example: with 2 channels it goes 0, 1,
            // 0.
            m_byLastSendingChannel++;

            if ((m_byLastSendingChannel % m_DictMultiplexChannels.Count) == 0)
            {
                m_byLastSendingChannel = 0;
            }
        }

        /// <summary>
        /// Fetches the next non empty Mux Channel for sending
        /// </summary>
        /// <returns>byte number of the next non empty channel, or of the last checked channel if all are empty</returns>
        public byte DetermineNextNonEmptyMuxChannel()
        {
            for (byte i = 0; i < m_DictMultiplexChannels.Count; i++)
            {
                SetNextSendingChannel();

                MuxChannelSender channel = (MuxChannelSender)GetMuxChannelById(m_byLastSendingChannel);

                if (channel.GetNumberFragments() > 0)
                {
                    break;
                }
            }

            return m_byLastSendingChannel;
        }

        public int GetNumFragments()
        {
            int numFragments = 0;
            foreach (KeyValuePair<byte, MbxMuxChannelBase> item in m_DictMultiplexChannels)
            {
                numFragments += item.Value.GetNumberFragments();
            }

            return numFragments;
        }

        public override  MbxMessage GetLastMessage()
        {
            if (m_lastHandledMessage == null)
            {
                return null;
            }

            // Reports the message only after all its fragments have been confirmed. Until then it
            // returns null.
            if (m_lastHandledMessage.Fragments.Count == 0)
            {
                return m_lastHandledMessage;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Cuts the message into fixed-size fragments, padding the last one with zeros. They are
        /// dealt round-robin over the channels, matching the receiver's read order.
        /// </summary>
        public bool EnqueMessage(MbxMessage message)
        {
            List<byte> bytes = message.GetMessageBytes();

            
            if(bytes==null){
                return false;
            }

            while (bytes.Count != 0)
            {
                //Messages gets fragmentized by using tPrioritized Fragment stream to dispatch the Data
                #region Fragmentation
                Fragment fragment = new Fragment();

                //inner while loop
                for (int j = 0; j < m_uiMuxDataSize; j++)
                {
                    if (bytes.Count != 0)
                    {
                        fragment.FragmentBytes.Add(bytes[0]);
                        // Taking bytes from the front of the list shifts it each time, so cost
                        // grows with the square of the message length.
                        bytes.RemoveAt(0);
                    }
                    else
                        fragment.FragmentBytes.Add(0);

                }
    
                fragment.ParentMessage = message;

                //add fragment to ParentMessages list as well to 
                //keep track of fragment transfers 
                message.Fragments.Add(fragment);

                #endregion
                #region Put Fragment into queue
                MbxMuxChannelBase mux = GetCurrentMuxChannel();

                mux.AppendFragment(fragment);

                SwitchToNextReceivingMuxChannel();
                #endregion
            }

            return true;
        }

        public SenderPriority(byte iMuxNumChannels, uint uiMuxDataSize) :base(uiMuxDataSize)
        {
            //Set number of Datastreams depending on configuration
            for (byte i = 0; i < iMuxNumChannels; i++)
            {
                m_DictMultiplexChannels[i]= new MuxChannelSender(this);
            }
        }
        #endregion
    }
}
