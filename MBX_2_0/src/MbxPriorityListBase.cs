/*
 * Holds the priority levels in a list whose index is the priority id, and finds the highest level
 * that still has work.
 */
using System.Collections.Generic;

namespace MBX_2_0
{
    class MbxPriorityListBase
    {
        protected List<MbxPriorityBase> m_LstPriorities = new List<MbxPriorityBase>();

        protected MbxPriorityListBase() { }

        /// <summary>
        /// Returns the largest index whose level has fragments queued, or -1 when none has; counts
        /// [0, 2, 0, 1] give 3.
        /// </summary>
        public int GetHighestNonVoidPriority()
        {
            int highestPriority = -1;
            int i = 0;
            foreach (SenderPriority pri in m_LstPriorities)
            {
                if (pri.GetNumFragments() != 0)
                {
                    if (highestPriority < i)
                    {
                        highestPriority = i;
                    }
                }
                i++;
            }

            return highestPriority;
        }

        public MbxPriorityBase GetPriorityByPriorityId(int iPriority)
        {
            return m_LstPriorities[iPriority];
        }
    }
}
