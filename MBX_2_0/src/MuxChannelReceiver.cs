/*
 * Receiver-side mux channel. SetNextFragment stages a fragment, and ConfirmLastAction appends it
 * and advances the toggle bit only if the received toggle bit equals the one this channel expects.
 */
namespace MBX_2_0
{
    internal class MuxChannelReceiver : MbxMuxChannelBase
    {
        #region Methods

        public override bool ConfirmLastAction(bool bReceivedToggleBit)
        {
            //Error Situation
            if (bReceivedToggleBit != m_bCurrentToggleBit)
            {
                return false;
            }
            else
            {
                //Successfully received toggle bit
                AppendFragment(m_lastHandledFragment);
                SwitchToNextToggleBit();
            }

            return true;
        }

        public void SetNextFragment(Fragment frag)
        {
            m_lastHandledFragment = frag;
        }

        public bool GetReceiverAknowledgeToggleBit()
        {
            // Returns the negation of the channel's current expected toggle bit. Receiver puts it
            // into the handshake byte it sends back.
            return !m_bCurrentToggleBit;
        }



        #endregion

    }
}
