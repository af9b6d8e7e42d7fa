/*
 * Builds the receiver's priority levels, each a ReceiverPriority with the same mux channel count
 * and fragment data size, and lets a caller pull the next parsed message of one level.
 */
namespace MBX_2_0
{
    internal class ReceiverPriorityList : MbxPriorityListBase
    {
        #region Methods

        public ReceiverPriorityList(int uiNumPriorites, byte uiNumMuxChannels, uint uiFragmentDataSize)
        {
            //Set number of priorities depending on configuration
            for (int i = 0; i < uiNumPriorites; i++)
            {
                m_LstPriorities.Add(new ReceiverPriority(uiNumMuxChannels, uiFragmentDataSize));
            }
        }

        public MbxMessage GetLastMessage(int iPriorityId)
        {   
            return (GetPriorityByPriorityId(iPriorityId)).GetLastMessage();
        }
        #endregion
    }
}
