namespace MBX_2_0
{
    abstract class MBX_DEFINES
    {
        /// <summary>
        /// Lower bound for the window size; the handshake also falls back to 1.
        /// </summary>
        public static int MIN_WINDOWSIZE = 1;
    }
}
