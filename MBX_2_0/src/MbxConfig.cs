/*
 * Holds one read-only set of mailbox parameters: priority, mux count and window size. The
 * parameterless constructor gives 1, 1 and 2. The other constructor stores its three bytes as
 * given, and later changes are made by building a new instance.
 */
namespace MBX_2_0
{
    /// <summary>
    /// Mailbox Configuration
    /// </summary>
    public class MbxConfig
    {
        private byte m_byPrio = 1;
        private byte m_byMux = 1;
        private byte m_byWindowSize = 2;

        public MbxConfig()
        {
        }
        
        /// <param name="byPrio">[1,...,15]</param>
        /// <param name="byMux">[1,...,15]</param>
        /// <param name="byWinSize">[1,...,15]</param>
        public MbxConfig(byte byPrio, byte byMux, byte byWinSize)
        {
            m_byWindowSize = byWinSize;
            m_byPrio = byPrio;
            m_byMux = byMux;
        }

        public byte Prio
        {
            get { return m_byPrio; }
        }

        public byte Mux
        {
            get { return m_byMux; }
        }

        public byte WindowSize
        {
            get { return m_byWindowSize; }
        }
    }
}
