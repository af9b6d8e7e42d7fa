using MBX_2_0;
using System;
using System.Linq;
using Oblerio.DaliConfigurator.Communication.Enumerations;

namespace Oblerio.DaliConfigurator.Communication.Mailbox
{
    /// <summary>
    /// Same layout as the message args: byte 0 is the sequence, byte 1 the result code, and bytes 2
    /// onward the data. With three or fewer bytes, ResponseData is null.
    /// </summary>
    public class QueryResult
    {
        public ProtocolId ProtocolId { get; private set; } 

        public byte SequenceId { get; private set; }
        
        public byte ResultCode { get; private set; }
        
        public byte[] ResponseData { get; private set; }
        
        /// <summary>
        /// Leaves ResultCode at 0, so IsValid treats it as a success once data is set with
        /// UpdateResponseData.
        /// </summary>
        public QueryResult()
        {
        }

        public QueryResult(MailboxEvent eventObject)
        {
            this.ProtocolId = (ProtocolId)eventObject.Message.ProtokollID;
            var tmp = eventObject.Message.ToArray<byte>();
            if (tmp.Length > 0)
            {
                this.SequenceId = tmp[0];
            }
            if (tmp.Length > 1)
            {
                this.ResultCode = tmp[1];
            }
            if (tmp.Length > 2)
            {
                var resValue = new byte[tmp.Length - 2];
                Array.Copy(tmp, 2, resValue, 0, tmp.Length - 2);
                this.ResponseData = resValue;
            }
            else
            {
                this.ResponseData = null;
            }
        }

        public void UpdateResponseData(params byte[] bytes)
        {
            this.ResponseData = bytes;
        }
    }
}
