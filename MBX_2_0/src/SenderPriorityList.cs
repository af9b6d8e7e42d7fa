namespace MBX_2_0
{
    internal class SenderPriorityList : MbxPriorityListBase
    {
        #region Methods
        /// <summary>
        /// Uses the message priority, capped at the highest existing level. Example: priority 5
        /// with 3 levels goes to level 2.
        /// </summary>
        public bool EnqueMessage(MbxMessage msg)
        {
            int iSelectedPriority = -1;

            // Find queue with highest priority
            for (int i = 0; i <= (int)msg.Priority && i < m_LstPriorities.Count; i++)
            {
                iSelectedPriority = i;
            }

            // return if no queue has been selected.
            if (iSelectedPriority < 0)
            {
                return false;
            }

            return ((SenderPriority)m_LstPriorities[iSelectedPriority]).EnqueMessage(msg);
        }

        public SenderPriorityList(uint uiNumPrios, byte byNumMuxChannels, uint uiFragmentDataSize)
        {
            //Set number of priorities depending on configuration
            for (uint i = 0; i < uiNumPrios; i++)
            {
                m_LstPriorities.Add(new SenderPriority(byNumMuxChannels, uiFragmentDataSize));
            }
        }


        #endregion
    }
}
