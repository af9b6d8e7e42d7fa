// Stands in for a 753-647 DALI module (part of the device): the module side of its MBX 2.0
// mailbox, run with the project's own MailboxBase, answering every request it receives.
namespace Stubs
{
    using System.Collections.Generic;
    using System.Threading;
    using MBX_2_0;

    /// <summary>
    /// A 753-647 DALI module: subbus id 647, 24 bytes of process data each way. Byte 0 of its
    /// slices is left alone; the mailbox (23 bytes, 4 mux channels, priority 1) uses the bytes
    /// from 1 on. Each request is logged and answered with a message of the same protocol id:
    /// the request's sequence id, result code 0, then the request's bytes from the third on.
    /// </summary>
    public class DaliModule : NodeModule
    {
        private const byte MailboxStartOffset = 1;
        private const byte MailboxSize = 23;
        private const byte MuxChannels = 4;
        private const byte Priority = 1;

        /// <summary>
        /// The pause before each read of the output image, as a device's cycle.
        /// </summary>
        private const int CyclePauseMs = 1;

        private readonly List<MbxMessage> m_ReceivedRequests = new List<MbxMessage>();
        private ModuleMailbox m_Mailbox;

        internal DaliModule()
            : base(647, "DALI multi-master module 753-647 (stand-in)", 24, 24)
        {
        }

        /// <summary>
        /// Copies of the requests received so far, oldest first (protocol id and bytes).
        /// </summary>
        public MbxMessage[] ReceivedRequests
        {
            get
            {
                lock (this.m_ReceivedRequests)
                {
                    return this.m_ReceivedRequests.ToArray();
                }
            }
        }

        internal void Start(ControllerNode node)
        {
            this.m_Mailbox = new ModuleMailbox(node, this);
            this.m_Mailbox.on_MBX_Evt += this.OnMailboxEvent;
            var config = new MbxConfig(Priority, MuxChannels, MailboxSize);
            this.m_Mailbox.InitMailbox(config, new MbxConfig(Priority, MuxChannels, MailboxSize));
        }

        private void OnMailboxEvent(MailboxEvent mailboxEvent)
        {
            if (mailboxEvent.EventType != MbxEnumerations.enmMBXEventID.MESSAGE ||
                mailboxEvent.Info != (int)MbxEnumerations.enmDirection.RECEIVED)
                return;

            MbxMessage request = mailboxEvent.Message;
            lock (this.m_ReceivedRequests)
            {
                this.m_ReceivedRequests.Add(new MbxMessage(request));
            }

            byte[] bytes = request.ToArray();
            var reply = new MbxMessage(request.ProtokollID, request.Priority);
            reply.Enqueue(bytes.Length > 0 ? bytes[0] : (byte)0);
            reply.Enqueue((byte)0);
            for (int i = 2; i < bytes.Length; i++)
            {
                reply.Enqueue(bytes[i]);
            }
            this.m_Mailbox.SendData(reply);
        }

        /// <summary>
        /// The module side of the mailbox: reads what the controller writes into the output image
        /// and writes into the input image, each from byte 1 of the module's slice.
        /// </summary>
        private class ModuleMailbox : MailboxBase
        {
            private readonly ControllerNode m_Node;
            private readonly DaliModule m_Module;

            public ModuleMailbox(ControllerNode node, DaliModule module)
            {
                this.m_Node = node;
                this.m_Module = module;
            }

            protected override bool ReadInputBytes(ref byte[] bytes)
            {
                // A module keeps no process alive; the mailbox thread is the base's own.
                Thread.CurrentThread.IsBackground = true;
                Thread.Sleep(CyclePauseMs);
                this.m_Node.ReadBytes(this.m_Node.OutputImage, this.m_Module.OutputByteOffset + MailboxStartOffset, bytes);
                return true;
            }

            protected override bool WriteOutputBytes(byte[] bytes)
            {
                this.m_Node.WriteBytes(this.m_Node.InputImage, this.m_Module.InputByteOffset + MailboxStartOffset, bytes);
                return true;
            }

            protected override bool Connect()
            {
                return true;
            }

            protected override void Disconnect()
            {
            }

            protected override bool IsConnected()
            {
                return true;
            }
        }
    }
}
