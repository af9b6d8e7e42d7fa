using System;
using System.Collections.Generic;
using System.Linq;

namespace MBX_2_0
{
    /// <summary>
    /// Base class for the User messages - message class is a queue
    /// </summary>
    public class MbxMessage : Queue<byte>
    {
        private List<Fragment> m_lstFragments = new List<Fragment>();
        protected uint m_uiProtokollID = 1;
        protected uint m_uiPriority = 0;

        /// <summary>
        /// Constructor for a User-Message
        /// </summary>
        public MbxMessage() : base() { }

        /// <summary>
        /// Constructor for a User-Message
        /// </summary>
        /// <param name="uiProtokollID">Using an Protokoll ID in that 0 means the protokoll is not used</param>
        /// <param name="uiPriority">Priority level for priority MBX</param>
        public MbxMessage(uint uiProtokollID, uint uiPriority)
            : base()
        {
            m_uiProtokollID = uiProtokollID;
            m_uiPriority = uiPriority;
        }

        /// <summary>
        /// Copy constructor for a User-Message - escpecially for the mailbox internally copying
        /// </summary>
        /// <param name="Message">Message to copy</param>
        public MbxMessage(MbxMessage Message)
            : base()
        {
            m_uiProtokollID = Message.ProtokollID;
            m_uiPriority = Message.Priority;

            foreach (byte myByte in Message)
            {
                Enqueue(myByte);
            }
        }

        /// <summary>
        /// Fragments are not copied by the copy constructor; a copied message starts with an empty
        /// list.
        /// </summary>
        internal List<Fragment> Fragments { get { return m_lstFragments; } }

        /// <summary>
        /// Returns the length of the MBX-full message in byte
        /// </summary>
        public uint MessageLength
        {
            get
            {
                uint ui_HeaderBytes = 0;

                // Protocol id 0 means the 1-byte simple header, anything else the 3-byte extended
                // header; GetMessageBytes uses the same split.
                if (m_uiProtokollID == 0)
                {
                    ui_HeaderBytes = 1;
                }
                else
                {
                    ui_HeaderBytes = 3;
                }

                return ui_HeaderBytes + (uint)this.Count;
            }
        }

        /// <summary>
        /// Return the MBX-full message as bytes incl. Header.
        /// </summary>
        /// <returns></returns>
        public List<byte> GetMessageBytes()
        {
            List<byte> returnList = new List<byte>();

            //using simple messages
            if (ProtokollID == 0)
            {
                // A simple header has only 7 length bits, so at most 127 bytes pass this check.
                if (Count > MAX_LEN_SIMPLE_MESSAGE)
                    return null;

                returnList.Add((byte)(Count));
            }
            else
            {
                if (Count > MAX_LEN_EXTENDED_MESSAGE)
                    return null;

                // Sets bit 7 to mark an extended header and clears bit 6. Only the low 5 bits
                // carry the high length (mask 0x1f when parsing), so 300 bytes gives 0x81, 0x2C.
                returnList.Add((byte)(((Count >> 8) | 0x80) & 0xBF));
                returnList.Add((byte)(Count));
                // Only the low byte of the protocol id goes on the wire, so ids above 255 come
                // back truncated.
                returnList.Add((byte)(ProtokollID));
            }

            if (Count != 0)
            {
                returnList.InsertRange(returnList.Count, this);
            }

            return returnList;
        }

        /// <summary>
        /// Priority information for the MBX
        /// </summary>
        public uint Priority { get { return m_uiPriority; } }

        /// <summary>
        /// ProtokollID for the User-Integration
        /// </summary>
        public uint ProtokollID { get { return m_uiProtokollID; } }

        /// <summary>
        /// Enqueue of bytes in the Messagequeue
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(byte item)
        {
            base.Enqueue(item);
        }

        /// <summary>
        /// Enqueue of byte array in the Messagequeue
        /// </summary>
        /// <param name="items"></param>
        public void Enqueue(byte[] items)
        {
            List<byte> byteList = new List<byte>(items);

            int iMaxQueueLength = 0;
            if (m_uiProtokollID == 0)
            {
                iMaxQueueLength = MAX_LEN_SIMPLE_MESSAGE;
            }
            else
            {
                iMaxQueueLength = MAX_LEN_EXTENDED_MESSAGE;
            }

            // The limit is chosen from the protocol id at call time, so set the id before
            // enqueueing.
            while (iMaxQueueLength > Count && byteList.Count > 0)
            {
                base.Enqueue(byteList[0]);
                byteList.RemoveAt(0);
            }
        }

        /// <summary>
        /// 127 is the largest value the 7-bit length field can hold.
        /// </summary>
        public static int MAX_LEN_SIMPLE_MESSAGE = 127;      //127 Bytes
        /// <summary>
        /// 8191 is the largest value the 13 length bits of the extended header can hold.
        /// </summary>
        public static int MAX_LEN_EXTENDED_MESSAGE = 8191;  //8191 Bytes
        public static uint FRAGMENT_HEADER_BYTES = 1;
    }

    /// <summary>
    /// Factory-Helper-Class to retrieve a specific Receiver-Message-Object
    /// </summary>
    class ReceiverMessageFactory
    {
        /// <summary>
        /// Tries to parse the message data as receiver message type (e.G. simple oder extended)
        /// </summary>
        /// <param name="lstMbxMessageBytes"></param>
        /// <returns></returns>
        public static bool TryParseDataToMessage(List<byte> lstMbxMessageBytes)
        {
            // Simple is tried first; both parsers check bit 7 of the first byte, so at most one
            // format can match.
            ReceiverSimpleMessage simpleMessage = new ReceiverSimpleMessage();
            ReceiverExtendedMessage extMessage = new ReceiverExtendedMessage();

            if (simpleMessage.TryParseDataToMessage(lstMbxMessageBytes))
            {
                return true;
            }

            if (extMessage.TryParseDataToMessage(lstMbxMessageBytes))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parse the message data as receiver message type (e.G. simple oder extended)
        /// </summary>
        /// <param name="lstMbxMessageBytes"></param>
        /// <returns></returns>
        public static ReceiverMessageBase ParseDataToMessage(List<byte> lstMbxMessageBytes)
        {
            ReceiverSimpleMessage simpleMessage = new ReceiverSimpleMessage();
            ReceiverExtendedMessage extMessage = new ReceiverExtendedMessage();

            if (simpleMessage.Parse(lstMbxMessageBytes))
            {
                return simpleMessage;
            }

            if (extMessage.Parse(lstMbxMessageBytes))
            {
                return extMessage;
            }

            return null;
        }
    }

    abstract class ReceiverMessageBase : MbxMessage
    {
        public abstract bool TryParseDataToMessage(List<byte> lstMbxMessageBytes);

        public abstract bool Parse(List<byte> lstMbxMessageBytes);

        public abstract int GetMessagePayloadLength(List<byte> lstMbxMessageBytes);

        /// <summary>
        /// Base constructor for a received message
        /// </summary>
        public ReceiverMessageBase() : base() { }

        public void SetPriorityID(uint uiPriority)
        {
            m_uiPriority = uiPriority;
        }
    }

    /// <summary>
    /// Message object for the simple message format
    /// </summary>
    class ReceiverSimpleMessage : ReceiverMessageBase
    {
        public static int ID_MASK_LEN_SIMPLE_MSG = 0x7F;
        public static int LEN_SIMPLE_MSG_HEADER_BYTES = 1;
        public static int ID_SIMPLE_PROTOCOL = 0x00;

        public ReceiverSimpleMessage() : base() { }

        public override int GetMessagePayloadLength(List<byte> lstMbxMessageBytes)
        {
            if (lstMbxMessageBytes.Count < 1)
                return 0;

            // A received simple message can carry at most 127 payload bytes.
            return ID_MASK_LEN_SIMPLE_MSG & lstMbxMessageBytes[0];
        }

        public override bool TryParseDataToMessage(List<byte> lstMbxMessageBytes)
        {
            if (lstMbxMessageBytes.Count < 1)
                return false;

            int iFirstByte = lstMbxMessageBytes[0];

            //check if header id corresponds to simple message header
            int iHeaderID = iFirstByte >> 7;
            if (iHeaderID != 0)
            {
                return false;
            }

            //check message length
            int iMessageSize = GetMessagePayloadLength(lstMbxMessageBytes) + LEN_SIMPLE_MSG_HEADER_BYTES;

            if (iMessageSize <= lstMbxMessageBytes.Count)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enqueue appends, so parsing into an object that already holds data adds to it. The
        /// factory always uses fresh objects.
        /// </summary>
        public override bool Parse(List<byte> lstMbxMessageBytes)
        {
            //First check if this is a valid simple message
            if (!TryParseDataToMessage(lstMbxMessageBytes))
            {
                return false;
            }

            //extract message from bytes and fill

            //calculate myLength... if Message is valid this value is the real message size
            int iMessageSize = GetMessagePayloadLength(lstMbxMessageBytes);
            int iMesageEnd = iMessageSize + LEN_SIMPLE_MSG_HEADER_BYTES;

            //filling message object           
            m_uiProtokollID = (uint)ID_SIMPLE_PROTOCOL;

            //Copy bytes....
            for (int i = LEN_SIMPLE_MSG_HEADER_BYTES; i < iMesageEnd; i++)
            {
                Enqueue(lstMbxMessageBytes[i]);
            }

            return true;
        }
    }

    /// <summary>
    /// Message object for the extended message format
    /// </summary>
    class ReceiverExtendedMessage : ReceiverMessageBase
    {
        private const int ID_MASK_LEN_EXTENDED_MSG = 0x7f;

        private const int LEN_EXTENDED_MSG_HEADER_BYTES = 3;

        private const int MASK_EXTENDED_MSG_LEN_HI_BYTES = 0x1f;

        private const int ID_EXTENDEDHEADER = 0x80;

        public ReceiverExtendedMessage() : base() { }

        public override int GetMessagePayloadLength(List<byte> lstMbxMessageBytes)
        {
            // Fewer than 3 bytes yields length 0, which callers must not take as a complete empty
            // message.
            if (lstMbxMessageBytes.Count < 3)
            {
                return 0;
            }
            // Bits 5 and 6 of the first byte are not part of the length, so payloads are limited
            // to 8191 bytes; for example 0x81, 0x2C gives 300.
            int iExLengthHigh = lstMbxMessageBytes[0] & MASK_EXTENDED_MSG_LEN_HI_BYTES;
            int iExLengthLow = lstMbxMessageBytes[1];
            return (iExLengthHigh << 8) + iExLengthLow;
        }

        public override bool TryParseDataToMessage(List<byte> lstMbxMessageBytes)
        {
            if (lstMbxMessageBytes.Count < 1)
                return false;

            int iFirstByte = lstMbxMessageBytes[0];

            //check if header id corresponds to extended message header
            int iHeaderID = iFirstByte & ID_EXTENDEDHEADER;
            if (iHeaderID == 0)
            {
                return false;
            }

            //check if three byte header is available
            if (lstMbxMessageBytes.Count < 3)
            {                
                return false;
            }

            //check message length
            int iMessageSize = GetMessagePayloadLength(lstMbxMessageBytes) + LEN_EXTENDED_MSG_HEADER_BYTES;

            if (iMessageSize <= lstMbxMessageBytes.Count)
            {
                return true;
            }

            return false;
        }

        public override bool Parse(List<byte> lstMbxMessageBytes)
        {
            //First check if this is a valid extended message
            if (!TryParseDataToMessage(lstMbxMessageBytes))
            {
                return false;
            }

            //extract message from bytes and fill

            //calculate myLength... if Message is valid this value is the real message size
            int iMessageSize = GetMessagePayloadLength(lstMbxMessageBytes);
            int iMesageEnd = iMessageSize + LEN_EXTENDED_MSG_HEADER_BYTES;

            //filling message object
            m_uiProtokollID = lstMbxMessageBytes[2];

            //Copy bytes....
            for (int i = LEN_EXTENDED_MSG_HEADER_BYTES; i < iMesageEnd; i++)
            {
                Enqueue(lstMbxMessageBytes[i]);
            }

            return true;
        }
    }
}
