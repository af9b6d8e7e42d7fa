/*
 * Reassembles received data for one priority level. EnqueDataBytes stages a fragment on its mux
 * channel. If the toggle bit matches, DefragmentMuxData gathers fragments from all channels in
 * round-robin order into one byte stream, drops that many fragments from the channels and appends
 * the bytes to a buffer. GetReceivedMessages then parses messages off the front of that buffer
 * until none can be parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MBX_2_0
{
    internal class ReceiverPriority : MbxPriorityBase
    {
        #region Members
        /// <summary>
        /// Defragmented bytes not yet parsed. A partial message stays here between calls until
        /// later bytes complete it.
        /// </summary>
        private List<byte> m_lstReceivedBytes = new List<byte>();
        #endregion
        #region Methods

        public ReceiverPriority(byte uiNumMuxChannels, uint uiMuxDataSize)
            : base(uiMuxDataSize)
        {
            //Set number of Datastreams depending on configuration
            for (byte i = 0; i < uiNumMuxChannels; i++)
            {
                m_DictMultiplexChannels[i] = new MuxChannelReceiver();
            }
        }

        private List<byte> CollectMuxData()
        {
            List<byte> outStream = new List<byte>();

            bool complete = false;
            int uiNumCatchedFragments = 0;

            // Each pass takes the fragment at index uiNumCatchedFragments from each channel,
            // starting at the current receiving channel. The first channel lacking that index ends
            // the loop, but bytes already taken in that pass are kept. Example: 2 channels
            // starting at 0, channel 0 holding 2 fragments and channel 1 holding 1; pass 0 takes
            // both index-0 fragments, and pass 1 takes channel 0's second fragment and then stops,
            // giving 3 fragments.
            do
            {
                List<byte> collectedBytes = new List<byte>();
                byte byStartChannel = m_byCurrentReceivingMuxChannel;
                for (byte uiCurrChannelCounter = 0; uiCurrChannelCounter < m_DictMultiplexChannels.Count; uiCurrChannelCounter++)
                {
                    MuxChannelReceiver channel = (MuxChannelReceiver)m_DictMultiplexChannels[byStartChannel];

                    if (channel.GetNumberFragments() > uiNumCatchedFragments)
                    {
                        collectedBytes.AddRange(channel.GetFragmentbyId(uiNumCatchedFragments).FragmentBytes);
                    }
                    else
                    {
                        complete = true;
                        break;
                    }

                    byStartChannel++;

                    if ((byStartChannel % m_DictMultiplexChannels.Count) == 0)
                    {
                        byStartChannel = 0;
                    }
                }

                uiNumCatchedFragments++;

                if (collectedBytes.Count > 0)
                {
                    outStream.AddRange(collectedBytes);
                }

            } while (complete == false);

            return outStream;
        }

        /// <summary>
        ///     Removes all fragments which have been catched in CollectMuxData
        /// </summary>
        private bool RemoveFragmentsFormMuxChanels(uint uiNumFragments)
        {
            for (uint i = 0; i < uiNumFragments; i++)
            {
                GetCurrentMuxChannel().RemoveFirst();
                SwitchToNextReceivingMuxChannel();
            }

            return true;
        }

        private void DefragmentMuxData()
        {
            //Load Raw bytes from all mux channels till one of them is empty
            List<byte> loadedBytes = CollectMuxData();
            // The fragment count is the byte count divided by m_uiMuxDataSize, so each fragment
            // must carry exactly that many bytes. In the example, 3 head fragments are then
            // removed, advancing the receiving channel after each.
            if (loadedBytes.Count > 0)
            {
                //Divide by m_uiMuxDataSize => Number of collected Fragments
                uint uiNumFragments = (uint)loadedBytes.Count / m_uiMuxDataSize;

                //Remove only the fragments whichs bytes have been successfully
                //transfered to loadedBytes
                RemoveFragmentsFormMuxChanels(uiNumFragments);

                //Put stream into defragmented list
                m_lstReceivedBytes.AddRange(loadedBytes);
            }
        }

        public override MbxMessage GetLastMessage()
        {
            int skippedZeroBytes = 0;
            bool headerBytesRead = false;

            List<byte> receivedBytes = new List<byte>();
            //Skip leading zero bytes, collect the remaining ones
            for (int currentIndex = 0; currentIndex < m_lstReceivedBytes.Count; currentIndex++)
            {

                // Leading bytes equal to MBX_DEFINES.zerobyte are counted and skipped. From the
                // first other byte on, every byte is kept, including zerobyte values inside the
                // message.
                if(m_lstReceivedBytes[currentIndex]==MBX_DEFINES.zerobyte && !headerBytesRead){
                    skippedZeroBytes++;
                } else if(m_lstReceivedBytes[currentIndex]!=MBX_DEFINES.zerobyte && !headerBytesRead) {
                    headerBytesRead = true;
                }
                
                if(headerBytesRead){
                    receivedBytes.Add(m_lstReceivedBytes[currentIndex]);
                }
            }

            ReceiverMessageBase rcvMsg = ReceiverMessageFactory.ParseDataToMessage(receivedBytes);

            // A null parse leaves the buffer untouched for a later attempt.
            if (rcvMsg == null)
            {
                return null;
            }
            else
            {
                // Removes the skipped prefix plus the parsed length, e.g. 2 skipped bytes and a
                // 5-byte message remove 7 bytes.
                m_lstReceivedBytes.RemoveRange(0, (int)rcvMsg.MessageLength+skippedZeroBytes);
                return rcvMsg;
            }
        }

        /// <summary>
        ///     Forwards defragmentation to all streams of a priority set, 
        ///     returns defragmented messages
        /// </summary>
        public List<MbxMessage> GetReceivedMessages()
        {
            List<MbxMessage> lstMessages = new List<MbxMessage>();
            MbxMessage rcvMsg = null;

            // Repeats until a parse fails, so one call may return several messages or an empty
            // list.
            do
            {
                rcvMsg = GetLastMessage();
                if (rcvMsg != null)
                {
                    lstMessages.Add(rcvMsg);
                }

            } while (rcvMsg != null);

            return lstMessages;
        }

        public bool EnqueDataBytes(byte byChannel, bool bReceivedToggleBit, Fragment newFragment)
        {
            ((MuxChannelReceiver)GetMuxChannelById(byChannel)).SetNextFragment(newFragment);

            // On a toggle-bit mismatch the staged fragment is not appended and no defragmentation
            // runs.
            bool result = GetMuxChannelById(byChannel).ConfirmLastAction(bReceivedToggleBit);

            //Try to defragment messages on top of each data stream if a complete set of fragments is available for every data stream
            if (result == true)
            {
                DefragmentMuxData();
            }

            return result;
        }
        #endregion

    }
}
