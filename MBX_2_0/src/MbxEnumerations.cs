using System.Linq;

namespace MBX_2_0
{
    public abstract class MbxEnumerations
    {
        #region //Sync Commands with size of one nibble ([0x0,...0xf])
        /// <summary>
        /// The values must fit in one nibble because a command is packed next to other data with
        /// MbxHelper.CreateByteFromNibbles.
        /// </summary>
        internal enum enmSyncCommand
        {
            INVALID = 0x00,
            HOLD_REQ = 0x01,
            RESET_REQ = 0x02,
            ERROR_REQ = 0x03,
            LEN_REQ = 0x04,
            NO_DATA_REQ = 0x05,
            MUX_REQ = 0x06,
            PRIO_REQ = 0x07
        };
        #endregion

        #region //Sync Acknowledge with size of one byte
        /// <summary>
        /// The receiver returns these values as raw bytes, so renumbering them changes the wire
        /// protocol.
        /// </summary>
        internal enum enmSyncAcknowledge
        {
            INVALID = 0x00,
            HOLD_ACK = 0x01,
            RESET_ACK = 0x02,
            PREPARE = 0x03,
            ACK_0 = 0x04,
            NACK_0 = 0x05,
            ACK_1 = 0x06,
            NACK_1 = 0x07
        };
        #endregion        

        /// <summary>
        /// Bytes and nibbles of the mailbox handshake outside the sync exchange: the sync commands,
        /// the idle HOLD nibble of the READY state and the reset and error signals.
        /// </summary>
        internal enum enmMBXCommunicationCommand
        {
            HOLD_ACK = 0x00,
            HOLD_REQ = 0x00,
            ACK_0 = 0x01,
            LEN_REQ = 0x04,
            MUX_REQ = 0x06,
            PRIO_REQ = 0x07,
            PREPARE = 0x32,
            RESET_ACK = 0x33
        };

        /// <summary>
        /// SENT sent data to a connected mailbox
        /// RECEIVED received data from a connected mailbox
        /// </summary>
        public enum enmDirection
        {
            SENT = 0,
            RECEIVED = 1,
        };

        /// <summary>
        /// MBX_ERROR Error state during sending or receiving .. restart required        
        /// MBX_INIT  Initialisation ..
        /// MBX_SYNC  ready to sync with a connected mailbox
        /// MBX_READY ready to receive and sent data
        /// MBX_WAIT_RESET waiting for a reset request from a connected mailbox
        /// MBX_CLOSED A mailbox is already connected with this one
        /// </summary>
        public enum enmMBXState
        {
            MBX_ERROR = 0,
            MBX_INIT = 1,
            MBX_SYNC = 2,
            MBX_READY = 3,
            MBX_WAIT_RESET = 4,
            MBX_CLOSED = 5
        };

        /// <summary>
        /// MESSAGE new Message available
        /// FRAGMENT new Message Fragment available (nextevent)
        /// ERROR error occured during transmission
        /// STATE  state change
        /// </summary>
        public enum enmMBXEventID
        {
            MESSAGE = 0,
            FRAGMENT = 1,
            ERROR = 2, 
            STATE = 3
        };

        /// <summary>
        /// UNKNOWN_ERROR Not classified error
        /// READ_ERROR error occured during reeaind data
        /// WRITE_ERROR error occured during writing data
        /// CONNECTION_ERROR after the finishend sync and the last communication no other Mailbox was connected
        /// MBX_ERROR all other errors;
        /// </summary>
        public enum enmMBXError
        {
            UNKNOWN_ERROR = 0,
            READ_ERROR = 1,
            WRITE_ERROR = 2,
            CONNECTION_ERROR = 3,
            MBX_ERROR = 4
        };

        /// <summary>
        /// RESET_SIGNAL reset mailbox
        /// ERROR_SIGNAL signal for an error
        /// </summary>
        public enum enmMBXSignal
        {
            /// <summary>
            /// Signals use full byte values (0x32, 0x33), which keeps them apart from sync
            /// acknowledges 0x00..0x07.
            /// </summary>
            INVALID_SIGNAL = 0x00,
            RESET_SIGNAL = 0x32,
            ERROR_SIGNAL = 0x33,
            UNKNOWN = 0xFF,
        };
    }
}
