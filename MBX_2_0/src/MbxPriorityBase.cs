/*
 * Base for one priority level. It owns its mux channels, keyed by a byte id, and tracks which
 * channel is currently receiving. SwitchToNextReceivingMuxChannel rotates that id through the
 * channels in round-robin order, and subclasses supply GetLastMessage.
 */
using System.Collections.Generic;

namespace MBX_2_0
{
    abstract class MbxPriorityBase
    {
        public byte CurrentReceivingMuxChannel
        {
            get { return m_byCurrentReceivingMuxChannel; }
        }

        protected byte m_byCurrentReceivingMuxChannel = 0;
        protected uint m_uiMuxDataSize = 0;

        protected Dictionary<byte, MbxMuxChannelBase> m_DictMultiplexChannels = null;

        protected MbxPriorityBase(uint uiMuxDataSize)
        {
            //init local variables        
            m_DictMultiplexChannels = new Dictionary<byte, MbxMuxChannelBase>();
            m_uiMuxDataSize = uiMuxDataSize;
        }

        public MbxMuxChannelBase GetMuxChannelById(byte iMuxChannelId)
        {
            // The dictionary indexer throws KeyNotFoundException for an id with no registered
            // channel.
            return m_DictMultiplexChannels[iMuxChannelId];
        }

        public MbxMuxChannelBase GetCurrentMuxChannel()
        {
            return m_DictMultiplexChannels[m_byCurrentReceivingMuxChannel];
        }

        public void SwitchToNextReceivingMuxChannel()
        {
            m_byCurrentReceivingMuxChannel++;

            // Wraps to 0 once the id reaches the channel count, so with 3 channels the id runs 0,
            // 1, 2, 0. GetCurrentMuxChannel looks this id up directly, so channels are expected
            // under ids 0 to Count-1.
            if (m_byCurrentReceivingMuxChannel % m_DictMultiplexChannels.Count == 0)
            {
                m_byCurrentReceivingMuxChannel = 0;
            }
        }

        public abstract MbxMessage GetLastMessage();
    }
}
