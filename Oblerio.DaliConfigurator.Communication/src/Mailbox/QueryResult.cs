/*
 * Holds one mailbox reply, either parsed from a MailboxEvent or created empty and filled through
 * UpdateResponseData; the QueryResultExtensions checks decide whether its data may be read.
 */
using MBX_2_0;
using System;
using System.Linq;
using Oblerio.DaliConfigurator.Communication.Enumerations;

namespace Oblerio.DaliConfigurator.Communication.Mailbox
{
    /// <summary>
    /// Same layout as the message args: byte 0 is the sequence, byte 1 the result code, and bytes 2
    /// onward the data. With two or fewer bytes, ResponseData is null.
    /// </summary>
    public class QueryResult
    {
        public ProtocolId ProtocolId { get; private set; } 

        public byte SequenceId { get; private set; }
        
        public byte ResultCode { get; private set; }
        
        public byte[] ResponseData { get; private set; }
        
        /// <summary>
        /// Leaves ResultCode 0 and ResponseData null, so IsValid fails until UpdateResponseData
        /// supplies data; after that it passes for any required length up to that array's length.
        /// </summary>
        public QueryResult()
        {
        }

        public QueryResult(MailboxEvent eventObject)
        {
            this.ProtocolId = (ProtocolId)eventObject.Message.ProtokollID;
            var rawValue = eventObject.Message.ToArray<byte>();
            if (rawValue.Length > 0)
            {
                this.SequenceId = rawValue[0];
            }
            if (rawValue.Length > 1)
            {
                this.ResultCode = rawValue[1];
            }
            if (rawValue.Length > 2)
            {
                var resValue = new byte[rawValue.Length - 2];
                Array.Copy(rawValue, 2, resValue, 0, rawValue.Length - 2);
                this.ResponseData = resValue;
            }
            else
            {
                this.ResponseData = null;
            }
        }

        /// <summary>
        /// Replaces the array reference itself; because of params, calling it without arguments
        /// stores an empty array rather than null.
        /// </summary>
        public void UpdateResponseData(params byte[] bytes)
        {
            this.ResponseData = bytes;
        }
    }
}
