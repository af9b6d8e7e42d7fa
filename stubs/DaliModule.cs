// Stands in for a 753-647 DALI module (part of the device): the module side of its MBX 2.0
// mailbox, run with the project's own MailboxBase, answering every request it receives.
namespace Stubs
{
    using System;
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
        private const int MailboxStartOffset = 1;

        private readonly List<MbxMessage> m_ReceivedRequests = new List<MbxMessage>();
        private ControllerNode m_Node;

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

        /// <summary>
        /// Starts the module's mailbox in an application domain of its own, as on a device of its
        /// own: MailboxBase holds one lock per domain over each cycle, and sharing it with the
        /// controller side's mailbox would stall the module while the controller waits on its link.
        /// The mailbox is closed and its domain unloaded before the node's domain unloads.
        /// </summary>
        internal void Start(ControllerNode node)
        {
            this.m_Node = node;
            AppDomain domain = AppDomain.CreateDomain("DALI module", null, AppDomain.CurrentDomain.SetupInformation);
            var host = (ModuleMailboxHost)domain.CreateInstanceAndUnwrap(typeof(ModuleMailboxHost).Assembly.FullName, typeof(ModuleMailboxHost).FullName);
            host.Start(this);
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                host.Close();
                AppDomain.Unload(domain);
            };
        }

        /// <summary>
        /// What the controller wrote for the mailbox: the output image from byte 1 of the slice.
        /// </summary>
        internal byte[] ReadMailbox(int count)
        {
            byte[] bytes = new byte[count];
            this.m_Node.ReadBytes(this.m_Node.OutputImage, this.OutputByteOffset + MailboxStartOffset, bytes);
            return bytes;
        }

        internal void WriteMailbox(byte[] bytes)
        {
            this.m_Node.WriteBytes(this.m_Node.InputImage, this.InputByteOffset + MailboxStartOffset, bytes);
        }

        internal void LogRequest(uint protocolId, uint priority, byte[] bytes)
        {
            var request = new MbxMessage(protocolId, priority);
            request.Enqueue(bytes);
            lock (this.m_ReceivedRequests)
            {
                this.m_ReceivedRequests.Add(request);
            }
        }

        /// <summary>
        /// Lives in the module's domain and starts the mailbox there.
        /// </summary>
        private class ModuleMailboxHost : MarshalByRefObject
        {
            private ModuleMailbox m_Mailbox;

            public override object InitializeLifetimeService()
            {
                return null;
            }

            public void Start(DaliModule module)
            {
                this.m_Mailbox = new ModuleMailbox(module);
                this.m_Mailbox.Start();
            }

            public void Close()
            {
                this.m_Mailbox.CloseMBX();
            }
        }

        /// <summary>
        /// The module side of the mailbox, reading and writing through the module.
        /// </summary>
        private class ModuleMailbox : MailboxBase
        {
            private const byte MailboxSize = 23;
            private const byte MuxChannels = 4;
            private const byte Priority = 1;

            /// <summary>
            /// The pause before each read, as a device's cycle.
            /// </summary>
            private const int CyclePauseMs = 1;

            private readonly DaliModule m_Module;

            public ModuleMailbox(DaliModule module)
            {
                this.m_Module = module;
            }

            public void Start()
            {
                this.on_MBX_Evt += this.OnMailboxEvent;
                this.InitMailbox(new MbxConfig(Priority, MuxChannels, MailboxSize), new MbxConfig(Priority, MuxChannels, MailboxSize));
            }

            private void OnMailboxEvent(MailboxEvent mailboxEvent)
            {
                if (mailboxEvent.EventType != MbxEnumerations.enmMBXEventID.MESSAGE ||
                    mailboxEvent.Info != (int)MbxEnumerations.enmDirection.RECEIVED)
                    return;

                MbxMessage request = mailboxEvent.Message;
                byte[] bytes = request.ToArray();
                this.m_Module.LogRequest(request.ProtokollID, request.Priority, bytes);

                var reply = new MbxMessage(request.ProtokollID, request.Priority);
                reply.Enqueue(bytes.Length > 0 ? bytes[0] : (byte)0);
                reply.Enqueue((byte)0);
                for (int i = 2; i < bytes.Length; i++)
                {
                    reply.Enqueue(bytes[i]);
                }
                this.SendData(reply);
            }

            protected override bool ReadInputBytes(ref byte[] bytes)
            {
                // A module keeps no process alive; the mailbox thread is the base's own.
                Thread.CurrentThread.IsBackground = true;
                Thread.Sleep(CyclePauseMs);
                bytes = this.m_Module.ReadMailbox(bytes.Length);
                return true;
            }

            protected override bool WriteOutputBytes(byte[] bytes)
            {
                this.m_Module.WriteMailbox(bytes);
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
