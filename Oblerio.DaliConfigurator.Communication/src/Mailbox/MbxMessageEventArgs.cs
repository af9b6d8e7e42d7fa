/*
 * Parses a mailbox event into event args: byte 0 of the raw message becomes SequenceId, and bytes
 * from index 2 on become ResponseData, which stays null for messages of two bytes or fewer. The
 * two subclasses read byte 1 differently, as RequestResult for received frames and IndexId for
 * sent ones. Both leave it 0 when the message is shorter than two bytes.
 */
using System;
using System.Linq;
using Oblerio.DaliConfigurator.Communication.Enumerations;
using MBX_2_0;

namespace Oblerio.DaliConfigurator.Communication.Mailbox
{
    public class MbxMessageEventArgs : EventArgs
    {
        public ProtocolId ProtocolId { get; private set; }

        public uint Priority { get; private set; }

        public uint Length { get; private set; }

        public byte[] RawValue { get; private set; }

        public byte SequenceId { get; private set; }

        public byte[] ResponseData { get; private set; }

        public MbxMessageEventArgs(MailboxEvent eventObject)
        {
            // An unknown protocol number is kept as a numeric ProtocolId, since an enum cast does
            // no range check.
            this.ProtocolId = (ProtocolId)eventObject.Message.ProtokollID;
            this.Priority = eventObject.Message.Priority;
            this.Length = eventObject.Message.MessageLength;
            this.RawValue = eventObject.Message.ToArray<byte>();
            if (this.RawValue.Length != 0)
            {
                this.SequenceId = this.RawValue[0];
            }
            if (this.RawValue.Length > 2)
            {
                // Example: a 5-byte message yields 3 bytes of ResponseData, copied from raw
                // indices 2 to 4.
                var resValue = new byte[this.RawValue.Length - 2];
                Array.Copy(this.RawValue, 2, resValue, 0, this.RawValue.Length - 2);
                this.ResponseData = resValue;
            }
            else
            {
                this.ResponseData = null;
            }
        }
    }

    public class MbxRcvMessage : MbxMessageEventArgs
    {
        public byte RequestResult { get; private set; }

        public MbxRcvMessage(MailboxEvent EventObject)
            : base(EventObject)
        {
            if (this.RawValue.Length > 1)
            {
                this.RequestResult = this.RawValue[1];
            }
        }
    }

    public class MbxSndMessage : MbxMessageEventArgs
    {
        public byte IndexId { get; private set; }

        public MbxSndMessage(MailboxEvent EventObject)
            : base(EventObject)
        {
            if (this.RawValue.Length > 1)
            {
                this.IndexId = this.RawValue[1];
            }
        }
    }
}
