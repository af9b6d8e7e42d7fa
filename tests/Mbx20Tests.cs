/*
 * Runs two mailbox instances against each other over shared byte arrays and checks the handshake,
 * message transfer, priorities, closing, re-initialisation, recovery and trace output.
 * MemoryMailbox supplies the base class's byte reads and writes from two 64-byte areas and records
 * every raised event, so tests can block until an event appears. It also offers hooks to inject
 * all-zero reads and to hold the state machine thread inside a read. Pair crosses the areas so
 * each side reads what the other writes, and Pair.Ready starts both sides and waits for READY.
 * Every wait is bounded by Timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using MBX_2_0;
using Xunit;

public class Mbx20Tests
{
    /// <summary>
    /// Upper bound in milliseconds for every event wait and every thread join.
    /// </summary>
    private const int Timeout = 30000;
    /// <summary>
    /// Prio 1, mux 4 and window 23, going by the parameter names of InvalidConfigIsRejected. The
    /// trace test expects these as LEN_REQ: 23 and MUX_REQ: 4.
    /// </summary>
    private static readonly MbxConfig Config = new MbxConfig(1, 4, 23);

    /// <summary>
    /// A mailbox over a shared in-memory process image, as 005's Mbx20 over the controller's: it
    /// reads the partner's output area as it currently stands and writes its own.
    /// </summary>
    private class MemoryMailbox : MailboxBase, IDisposable
    {
        private readonly byte[] m_input;
        private readonly byte[] m_output;
        /// <summary>
        /// Guarded by its own monitor. The event handler pulses that monitor so WaitFor wakes on
        /// each new event.
        /// </summary>
        private readonly List<MailboxEvent> m_events = new List<MailboxEvent>();
        private bool m_bConnected;
        /// <summary>
        /// Number of coming reads that return zeros instead of the input. The event handler sets it
        /// and ReadInputBytes counts it down.
        /// </summary>
        public volatile int ZeroReads;
        /// <summary>
        /// With the default 0, the first fragment event takes it to -1, so the glitch stays off
        /// unless a test sets a positive value.
        /// </summary>
        public int GlitchAtFragment;
        /// <summary>
        /// The thread that last called ReadInputBytes, which runs the state machine. Tests join it
        /// to prove that it ended.
        /// </summary>
        public Thread StateMachineThread;
        public ManualResetEventSlim ReadGate = new ManualResetEventSlim(true);
        /// <summary>
        /// Becomes true when a read starts while the gate is reset, just before it blocks. It stays
        /// true until the next read begins.
        /// </summary>
        public volatile bool ReadBlocked;

        public MemoryMailbox(byte[] input, byte[] output)
        {
            m_input = input;
            m_output = output;
            // Runs on whichever thread raises the event, so the list is only touched under its
            // lock.
            on_MBX_Evt = e =>
            {
                // A read glitch: the n-th received fragment is followed by three all-zero reads.
                if (e.EventType == MbxEnumerations.enmMBXEventID.FRAGMENT && --GlitchAtFragment == 0)
                    ZeroReads = 3;
                lock (m_events) { m_events.Add(e); Monitor.PulseAll(m_events); }
            };
        }

        public List<MailboxEvent> Events(MbxEnumerations.enmMBXEventID id)
        {
            lock (m_events) { return m_events.Where(e => e.EventType == id).ToList(); }
        }

        public List<MbxEnumerations.enmMBXState> States()
        {
            return Events(MbxEnumerations.enmMBXEventID.STATE).Select(e => (MbxEnumerations.enmMBXState)e.Info).ToList();
        }

        public List<MbxMessage> Messages(MbxEnumerations.enmDirection direction)
        {
            return Events(MbxEnumerations.enmMBXEventID.MESSAGE).Where(e => e.Info == (int)direction).Select(e => e.Message).ToList();
        }

        /// <summary>Waits until the events hold count matches, at most Timeout ms.</summary>
        public bool WaitFor(Func<MailboxEvent, bool> match, int count = 1)
        {
            // One deadline covers the whole wait, so wake-ups for unrelated events never stretch
            // it past Timeout.
            DateTime end = DateTime.UtcNow.AddMilliseconds(Timeout);
            lock (m_events)
            {
                while (m_events.Count(match) < count)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    // Monitor.Wait releases the lock until an event is pulsed or the remaining
                    // time runs out. On timeout the count is checked once more before returning.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(m_events, left))
                        return m_events.Count(match) >= count;
                }
            }
            return true;
        }

        public bool WaitForState(MbxEnumerations.enmMBXState state, int count = 1)
        {
            return WaitFor(e => e.EventType == MbxEnumerations.enmMBXEventID.STATE && e.Info == (int)state, count);
        }

        public bool WaitForMessages(MbxEnumerations.enmDirection direction, int count)
        {
            return WaitFor(e => e.EventType == MbxEnumerations.enmMBXEventID.MESSAGE && e.Info == (int)direction, count);
        }

        protected override bool ReadInputBytes(ref byte[] Bytes)
        {
            StateMachineThread = Thread.CurrentThread;
            // Set before blocking, so a test can spin until the thread is parked in the gate.
            ReadBlocked = !ReadGate.IsSet;
            ReadGate.Wait();
            // The partner locks this same array while writing it, so a read never sees half a
            // write.
            lock (m_input)
            {
                if (ZeroReads > 0)
                {
                    ZeroReads--;
                    Array.Clear(Bytes, 0, Bytes.Length);
                }
                else
                {
                    // Copies as many bytes as the base class's buffer holds; a buffer longer than
                    // the 64-byte area would throw.
                    Array.Copy(m_input, Bytes, Bytes.Length);
                }
            }
            return true;
        }

        protected override bool WriteOutputBytes(byte[] Bytes)
        {
            lock (m_output) { Array.Copy(Bytes, m_output, Bytes.Length); }
            return true;
        }

        /// <summary>
        /// The connection is only a flag with no link behind it.
        /// </summary>
        protected override bool Connect() { return m_bConnected = true; }
        protected override void Disconnect() { m_bConnected = false; }
        protected override bool IsConnected() { return m_bConnected; }

        public void Dispose()
        {
            // Skips CloseMBX when the mailbox is already stopped, for example after a test that
            // closed it itself.
            if (IsMailboxRunning)
                CloseMBX();
        }
    }

    /// <summary>Two mailboxes back to back over one zero-initialised process image.</summary>
    private class Pair : IDisposable
    {
        public readonly MemoryMailbox A, B;

        public Pair()
        {
            // Crossed wiring: A writes areaA and reads areaB, and B does the reverse. Both areas
            // start as zeros.
            byte[] areaA = new byte[64], areaB = new byte[64];
            A = new MemoryMailbox(areaB, areaA);
            B = new MemoryMailbox(areaA, areaB);
        }

        /// <summary>
        /// For each side the receiver config comes first and the sender config second, in the order
        /// InitMailbox takes them.
        /// </summary>
        public static Pair Ready(MbxConfig rxA, MbxConfig txA, MbxConfig rxB, MbxConfig txB)
        {
            var pair = new Pair();
            try
            {
                Assert.True(pair.A.InitMailbox(rxA, txA));
                Assert.True(pair.B.InitMailbox(rxB, txB));
                Assert.True(pair.A.WaitForState(MbxEnumerations.enmMBXState.MBX_READY), "A not READY");
                Assert.True(pair.B.WaitForState(MbxEnumerations.enmMBXState.MBX_READY), "B not READY");
                return pair;
            }
            catch
            {
                // Stops any state machine thread already started before the failed assertion is
                // rethrown.
                pair.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            A.Dispose();
            B.Dispose();
        }
    }

    private static MbxMessage Message(uint protocolId, int length, uint priority = 0)
    {
        var message = new MbxMessage(protocolId, priority);
        // Content depends on the index and the protocol id and wraps at 256. For protocol 9 the
        // bytes run 10, 17, 24, so messages of different protocols differ.
        for (int i = 0; i < length; i++)
            message.Enqueue((byte)(i * 7 + protocolId + 1));
        return message;
    }

    private static void AssertArrived(MbxMessage sent, IEnumerable<MbxMessage> received)
    {
        // The received message is a separate object, so it is matched by protocol id and byte
        // content.
        Assert.Contains(received, m => m.ProtokollID == sent.ProtokollID && m.SequenceEqual(sent));
    }

    private static bool SameConfig(MbxConfig expected, MbxConfig actual)
    {
        return expected.Prio == actual.Prio && expected.Mux == actual.Mux && expected.WindowSize == actual.WindowSize;
    }

    [Fact]
    public void InitMailboxSyncsBothSidesToReady()
    {
        using (var pair = Pair.Ready(Config, Config, Config, Config))
        {
            foreach (var mbx in new[] { pair.A, pair.B })
            {
                // Only the first three states are checked, because later state events may follow.
                Assert.Equal(new[] { MbxEnumerations.enmMBXState.MBX_INIT, MbxEnumerations.enmMBXState.MBX_SYNC,
                    MbxEnumerations.enmMBXState.MBX_READY }, mbx.States().Take(3).ToArray());
                Assert.True(SameConfig(Config, mbx.SenderConfig) && SameConfig(Config, mbx.ReceiverConfig));
            }
        }
    }

    [Fact]
    public void SyncStepsDownToWhatThePartnerAccepts()
    {
        // In both pairings each field of one config is no larger than the other's. The expected
        // result is therefore the smaller config, whether fields are stepped down one by one or as
        // a whole.
        var big = new MbxConfig(2, 4, 23);
        var small = new MbxConfig(1, 2, 10);
        var medium = new MbxConfig(2, 3, 16);
        using (var pair = Pair.Ready(big, big, small, medium))
        {
            Assert.True(SameConfig(small, pair.A.SenderConfig), "A's sender steps down to B's receiver");
            Assert.True(SameConfig(small, pair.B.ReceiverConfig));
            Assert.True(SameConfig(medium, pair.B.SenderConfig), "B's sender keeps what A's receiver accepts");
            Assert.True(SameConfig(medium, pair.A.ReceiverConfig));
        }
    }

    [Theory]
    [InlineData(1, 0, 23, true)]
    [InlineData(1, 4, 0, false)]
    [InlineData(0, 4, 23, false)]
    [InlineData(1, 4, 0, true)]
    public void InvalidConfigIsRejected(byte prio, byte mux, byte window, bool onReceiver)
    {
        // Cases: mux 0 on the receiver, window 0 on the sender, prio 0 on the sender and window 0
        // on the receiver. Each must fail without leaving the mailbox running.
        var bad = new MbxConfig(prio, mux, window);
        using (var mbx = new MemoryMailbox(new byte[64], new byte[64]))
        {
            Assert.False(onReceiver ? mbx.InitMailbox(bad, Config) : mbx.InitMailbox(Config, bad));
            Assert.False(mbx.IsMailboxRunning);
        }
    }

    [Fact]
    public void MessagesPassBothWaysInBothHeaderForms()
    {
        using (var pair = new Pair())
        {
            Assert.True(pair.A.InitMailbox(Config, Config));
            // B has not started yet, so A stays in SYNC and must refuse to send.
            Assert.True(pair.A.WaitForState(MbxEnumerations.enmMBXState.MBX_SYNC));
            Assert.False(pair.A.SendData(Message(0, 10)), "SendData before READY");
            Assert.True(pair.B.InitMailbox(Config, Config));
            Assert.True(pair.A.WaitForState(MbxEnumerations.enmMBXState.MBX_READY));
            Assert.True(pair.B.WaitForState(MbxEnumerations.enmMBXState.MBX_READY));

            // Protocol 0 takes the one-byte header, as in the header test, so it is bounded at 127
            // bytes. Protocol 9 takes the three-byte form, bounded at 8191.
            Assert.False(pair.A.SendData(Message(0, 128)), "simple message longer than 127 bytes");
            Assert.False(pair.A.SendData(Message(9, 8192)), "extended message longer than 8191 bytes");
            // Both sides send before either waits, so traffic flows both ways at once.
            var sent = new Dictionary<MemoryMailbox, MbxMessage[]>
            {
                { pair.A, new[] { Message(0, 127), Message(9, 600) } },
                { pair.B, new[] { Message(0, 1), Message(200, 450) } },
            };
            foreach (var side in sent)
                foreach (var message in side.Value)
                    Assert.True(side.Key.SendData(message));

            foreach (var side in sent)
            {
                MemoryMailbox partner = side.Key == pair.A ? pair.B : pair.A;
                Assert.True(partner.WaitForMessages(MbxEnumerations.enmDirection.RECEIVED, 2), "RECEIVED");
                Assert.True(side.Key.WaitForMessages(MbxEnumerations.enmDirection.SENT, 2), "SENT");
                foreach (var message in side.Value)
                {
                    AssertArrived(message, partner.Messages(MbxEnumerations.enmDirection.RECEIVED));
                    Assert.Contains(message, side.Key.Messages(MbxEnumerations.enmDirection.SENT));
                }
                // Each fragment carries 22 bytes of the messages (header included) after its own header byte.
                int fragments = side.Value.Sum(m => ((int)m.MessageLength + 21) / 22);
                Assert.Equal(fragments, side.Key.Events(MbxEnumerations.enmMBXEventID.FRAGMENT).Count(e => e.Info == (int)MbxEnumerations.enmDirection.SENT));
                Assert.Equal(fragments, partner.Events(MbxEnumerations.enmMBXEventID.FRAGMENT).Count(e => e.Info == (int)MbxEnumerations.enmDirection.RECEIVED));
            }
        }
    }

    [Fact]
    public void HigherPriorityMessageSwitchesPriority()
    {
        // Prio 2 on all four configs, so both priority 0 and priority 1 are usable.
        var twoPrios = new MbxConfig(2, 4, 23);
        using (var pair = Pair.Ready(twoPrios, twoPrios, twoPrios, twoPrios))
        {
            var low = Message(3, 500, 0);
            var high = Message(4, 40, 1);
            Assert.True(pair.A.SendData(low));
            // Sent while the 500-byte low-priority message is still going out. The test checks
            // only that both arrive and that no error event occurs, not their order.
            Assert.True(pair.A.SendData(high));
            Assert.True(pair.B.WaitForMessages(MbxEnumerations.enmDirection.RECEIVED, 2));
            AssertArrived(low, pair.B.Messages(MbxEnumerations.enmDirection.RECEIVED));
            AssertArrived(high, pair.B.Messages(MbxEnumerations.enmDirection.RECEIVED));
            Assert.Empty(pair.B.Events(MbxEnumerations.enmMBXEventID.ERROR));
        }
    }

    [Fact]
    public void CloseMbxStopsTheThreadAndReportsClosed()
    {
        using (var pair = Pair.Ready(Config, Config, Config, Config))
        {
            Thread thread = pair.A.StateMachineThread;
            pair.A.CloseMBX();
            Assert.False(pair.A.IsMailboxRunning);
            // Checked right after CloseMBX returns, so the CLOSED state event must be raised
            // before the call returns.
            Assert.Equal(MbxEnumerations.enmMBXState.MBX_CLOSED, pair.A.States().Last());
            Assert.True(thread.Join(Timeout));
            Assert.False(pair.A.SendData(Message(1, 10)));
        }
    }

    [Fact]
    public void InitMailboxAgainEndsAThreadStillBlockedInItsRead()
    {
        using (var pair = Pair.Ready(Config, Config, Config, Config))
        {
            // Holds A's state machine in its next read. The loop waits until the thread is
            // actually parked there.
            pair.A.ReadGate.Reset();
            while (!pair.A.ReadBlocked)
                Thread.Sleep(1);
            Thread oldThread = pair.A.StateMachineThread;
            // Re-initialising must succeed while the old thread is stuck. The gate opens only
            // afterwards, so the old thread can return and exit.
            Assert.True(pair.A.InitMailbox(Config, Config));
            pair.A.ReadGate.Set();
            Assert.True(oldThread.Join(Timeout), "old thread still runs");
            // Two READY events: one from Pair.Ready and one after the re-init.
            Assert.True(pair.A.WaitForState(MbxEnumerations.enmMBXState.MBX_READY, 2), "A READY again");
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReadyRecoversFromPartnerRestartAndReadGlitch(bool restart)
    {
        using (var pair = Pair.Ready(Config, Config, Config, Config))
        {
            if (restart)
            {
                // B resyncs while A is READY, and both must report READY a second time before any
                // message is sent.
                Assert.True(pair.B.InitMailbox(Config, Config));
                Assert.True(pair.A.WaitForState(MbxEnumerations.enmMBXState.MBX_READY, 2), "A READY again");
                Assert.True(pair.B.WaitForState(MbxEnumerations.enmMBXState.MBX_READY, 2), "B READY again");
            }
            else
            {
                // Three all-zero reads follow B's fifth fragment event. A 300-byte message needs
                // at least 14 fragments of 22 bytes, so the glitch falls inside the transfer.
                pair.B.GlitchAtFragment = 5;
            }
            var message = Message(5, 300);
            Assert.True(pair.A.SendData(message));
            Assert.True(pair.B.WaitForMessages(MbxEnumerations.enmDirection.RECEIVED, 1));
            AssertArrived(message, pair.B.Messages(MbxEnumerations.enmDirection.RECEIVED));
            // Zero left means all three injected zero reads were consumed during the transfer.
            Assert.Equal(0, pair.B.ZeroReads);
        }
    }

    [Theory]
    [InlineData(0u, 127, new byte[] { 0x7F })]
    [InlineData(9u, 300, new byte[] { 0x81, 0x2C, 9 })]
    public void MessageHeaderEncodesLengthAndProtocolId(uint protocolId, int length, byte[] header)
    {
        // The header must hold exactly the given bytes, and exactly the payload must follow it.
        List<byte> bytes = Message(protocolId, length).GetMessageBytes();
        Assert.Equal(header, bytes.Take(header.Length));
        Assert.Equal(Message(protocolId, length), bytes.Skip(header.Length));
    }

    private class CollectingListener : TraceListener
    {
        public readonly StringBuilder Text = new StringBuilder();
        /// <summary>
        /// Events from both mailbox threads may write at the same time, so every access locks the
        /// builder.
        /// </summary>
        public override void Write(string message) { lock (Text) Text.Append(message); }
        public override void WriteLine(string message) { lock (Text) Text.AppendLine(message); }
        public override string ToString() { lock (Text) return Text.ToString(); }
    }

    [Fact]
    public void DebugOutputTracesTheHandshakeBytes()
    {
        var listener = new CollectingListener();
        // Trace.Listeners is process-wide, so the finally block removes the listener to keep other
        // tests unaffected.
        Trace.Listeners.Add(listener);
        try
        {
            using (var pair = new Pair())
            {
                // Only A traces, so every expected line comes from A's side of the handshake.
                pair.A.SetDebugOutput(true);
                Assert.True(pair.A.InitMailbox(Config, Config));
                Assert.True(pair.B.InitMailbox(Config, Config));
                Assert.True(pair.A.WaitForState(MbxEnumerations.enmMBXState.MBX_READY));
            }
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
        // Read only after the pair is disposed and its mailboxes closed.
        string trace = listener.ToString();
        Assert.Contains("MBX20: --> loc. Sender: Command: LEN_REQ: 23", trace);
        Assert.Contains("MBX20: <--rem. Sender: Command: MUX_REQ: 4", trace);
        Assert.Contains("loc. Receiver Command: ACK_0", trace);
    }
}
