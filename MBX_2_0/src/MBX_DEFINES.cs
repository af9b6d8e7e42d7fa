namespace MBX_2_0
{
    abstract class MBX_DEFINES
    {
        /// <summary>
        /// Lower bound for the window size; the handshake also falls back to 1.
        /// </summary>
        public static int MIN_WINDOWSIZE = 1;

        /// <summary>
        /// Sync acknowledges of the receiver (enmSyncAcknowledge ACK_0, NACK_0, ACK_1, NACK_1).
        /// </summary>
        public const byte SYNC_ACK_HOLD_ACK0 = 0x04;
        public const byte SYNC_ACK_ERROR_ACK0 = 0x05;
        public const byte SYNC_ACK_HOLD_ACK1 = 0x06;
        public const byte SYNC_ACK_ERROR_ACK1 = 0x07;

        public const byte zerobyte = 0x00;
    }
}
