/*
 * Base for one multiplexer channel: a first-in first-out list of fragments plus a toggle bit.
 * Subclasses flip the bit with SwitchToNextToggleBit and check it in ConfirmLastAction against the
 * bit the peer reports. Fragments are added at the end with AppendFragment and taken from the
 * front. GetFirst only peeks, so the front fragment stays queued until RemoveFirst runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MBX_2_0
{
    #region Mbx Mux Multiplexer Interfaces
    abstract class MbxMuxChannelBase
    {
        public bool CurrentToggleBit
        {
            get { return m_bCurrentToggleBit; }
            set { m_bCurrentToggleBit = value; }
        }

        protected void SwitchToNextToggleBit() { m_bCurrentToggleBit = !m_bCurrentToggleBit; }

        public abstract bool ConfirmLastAction(bool bReceivedToggleBit);

        private List<Fragment> m_lstFragments = null;
        protected Fragment m_lastHandledFragment = null;
        protected bool m_bCurrentToggleBit = false;

        public MbxMuxChannelBase()
        {
            //Init local variables
            m_lstFragments = new List<Fragment>();
        }

        public int GetNumberFragments()
        {
            return m_lstFragments.Count;
        }

        /// <summary>
        /// Returns null on an empty list instead of throwing.
        /// </summary>
        public Fragment GetFirst()
        {
            if (m_lstFragments.Count < 1)
            {
                return null;
            }

            return m_lstFragments[0];
        }

        public bool AppendFragment(Fragment frag)
        {
            m_lstFragments.Add(frag);

            return true;
        }

        public bool RemoveFirst()
        {
            if (m_lstFragments.Count < 1)
            {
                return false;
            }

            m_lstFragments.RemoveAt(0);

            return true;
        }

        public Fragment GetFragmentbyId(int iDeepInList)
        {
            // An index equal to or past the count yields null; index 0 is the same fragment
            // GetFirst returns.
            if (m_lstFragments.Count <= iDeepInList)
            {
                return null;
            }

            return m_lstFragments[iDeepInList];
        }
    }
    #endregion
}
