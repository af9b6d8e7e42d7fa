using System.Collections.Generic;

namespace MBX_2_0
{
    internal class MuxChannelSender : MbxMuxChannelBase
    {

        #region Members
        /// <summary>
        /// Reference to parent priority of muxchannel 
        /// needed to notifiy parent if a message can 
        /// be sent to receiver. (aka last fragment of 
        /// message has been sent successfully)
        /// </summary>
        private SenderPriority m_parentPriority = null;

        #endregion

        #region Methods

        public Fragment GetLastHandledFragment()
        {
            return m_lastHandledFragment;
        }

        /// <summary>
        ///     Confirms successfully transmittion of last fragment in send direction.
        /// </summary>
        /// <returns>
        /// True on successfull ACK, false on failure
        /// </returns>
        public override bool ConfirmLastAction(bool bReceivedToggleBit)
        {
            //Failure, prepare for resending
            if (bReceivedToggleBit != m_bCurrentToggleBit)
            {
                m_lastHandledFragment = null;
                //We don't have to do anything here, because we will get 
                //back into the same state by calling GetFirst()
                return false;
            }
            //Successfull hand over to receiver
            else
            {
                //Fetch last handled data
                m_lastHandledFragment = GetFirst();

                if (m_lastHandledFragment == null)
                {
                    return false;
                }

                RemoveFirst();

                SwitchToNextToggleBit();

                // Test whether last message has been fully processed and handover it to parent meesage structure.
                MbxMessage parentMessage = m_lastHandledFragment.ParentMessage;
                // Once a message's fragment list is empty, every fragment has been confirmed.
                // SenderPriority.GetLastMessage relies on this.
                parentMessage.Fragments.Remove(m_lastHandledFragment);

                m_parentPriority.NotifyLastHandledMessage(m_lastHandledFragment.ParentMessage);

            }

            return true;
        }

        #endregion

        public MuxChannelSender(SenderPriority parent)
        {
            m_parentPriority = parent;
        }

    }
}
