/*
 * Runs two mailbox endpoints against each other in one process. Each MemoryMailbox reads the byte
 * array the other one writes, and one lock object guards both arrays. Main sets up both sides with
 * one config and waits up to 30 seconds for both to report ready through the event callback. Each
 * side then sends one message to the other, and Main waits for two received events before closing
 * both.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using MBX_2_0;

namespace MailboxExample
{
    /// <summary>
    /// The host's part of a mailbox: here the process image is two byte arrays in memory, and each
    /// side reads the other's output area as it currently stands.
    /// </summary>
    class MemoryMailbox : MailboxBase
    {
        /// <summary>
        /// One lock object is shared by both instances, so a read never sees an area that the other
        /// side is halfway through copying.
        /// </summary>
        private readonly object m_image;
        private readonly byte[] m_input;
        private readonly byte[] m_output;
        private bool m_bConnected;

        public MemoryMailbox(object image, byte[] input, byte[] output)
        {
            m_image = image;
            m_input = input;
            m_output = output;
        }

        protected override bool ReadInputBytes(ref byte[] bytes)
        {
            lock (m_image)
            {
                // bytes.Length bytes are copied, so Array.Copy throws if a buffer is longer than
                // the 32-byte areas.
                Array.Copy(m_input, bytes, bytes.Length);
            }
            return true;
        }

        protected override bool WriteOutputBytes(byte[] bytes)
        {
            lock (m_image)
            {
                Array.Copy(bytes, m_output, bytes.Length);
            }
            return true;
        }

        /// <summary>
        /// There is nothing to open, so the connection is only a flag.
        /// </summary>
        protected override bool Connect() { m_bConnected = true; return true; }
        protected override void Disconnect() { m_bConnected = false; }
        protected override bool IsConnected() { return m_bConnected; }
    }

    class Program
    {
        static int Main()
        {
            object image = new object();
            byte[] areaA = new byte[32], areaB = new byte[32];
            // The areas cross over: a reads areaB and writes areaA, and b does the reverse.
            var a = new MemoryMailbox(image, areaB, areaA);
            var b = new MemoryMailbox(image, areaA, areaB);
            var readyA = new ManualResetEvent(false);
            var readyB = new ManualResetEvent(false);
            // The count of 2 is one per side, and only received messages count it down.
            var received = new CountdownEvent(2);

            // The callbacks are set before InitMailbox, so the first state events reach them.
            a.on_MBX_Evt = e => OnEvent("A", e, readyA, received);
            b.on_MBX_Evt = e => OnEvent("B", e, readyB, received);

            var config = new MbxConfig(1, 4, 23);
            a.InitMailbox(config, config);
            b.InitMailbox(config, config);
            // WaitAll returns false if either side is not ready within 30000 ms, and then nothing
            // is sent.
            bool ok = WaitHandle.WaitAll(new WaitHandle[] { readyA, readyB }, 30000);

            if (ok)
            {
                var toB = new MbxMessage(0, 0);
                toB.Enqueue(Encoding.ASCII.GetBytes("Hello from A"));
                var toA = new MbxMessage(7, 0);
                // The byte cast wraps, so the 300 values run 0 to 255 and then 0 to 43.
                toA.Enqueue(Enumerable.Range(0, 300).Select(i => (byte)i).ToArray());
                a.SendData(toB);
                b.SendData(toA);
                ok = received.Wait(30000);
            }

            // Both sides are closed whether the run succeeded or timed out.
            a.CloseMBX();
            b.CloseMBX();
            Console.WriteLine(ok ? "done" : "timed out");
            return ok ? 0 : 1;
        }

        static void OnEvent(string side, MailboxEvent e, ManualResetEvent ready, CountdownEvent received)
        {
            switch (e.EventType)
            {
                case MbxEnumerations.enmMBXEventID.STATE:
                    // What e.Info holds depends on EventType: a state here, a direction for
                    // messages and an error code for errors.
                    var state = (MbxEnumerations.enmMBXState)e.Info;
                    Console.WriteLine("{0}: state {1}", side, state);
                    if (state == MbxEnumerations.enmMBXState.MBX_READY)
                        ready.Set();
                    break;
                case MbxEnumerations.enmMBXEventID.MESSAGE:
                    var direction = (MbxEnumerations.enmDirection)e.Info;
                    Console.WriteLine("{0}: message {1}, protocol id {2}, {3} bytes: {4}", side, direction,
                        e.Message.ProtokollID, e.Message.Count, Show(e.Message.ToArray()));
                    // Notifications of sent messages are only printed and do not count down.
                    if (direction == MbxEnumerations.enmDirection.RECEIVED)
                        received.Signal();
                    break;
                case MbxEnumerations.enmMBXEventID.ERROR:
                    Console.WriteLine("{0}: error {1}", side, (MbxEnumerations.enmMBXError)e.Info);
                    break;
            }
        }

        static string Show(byte[] bytes)
        {
            // "Hello from A" prints quoted. The 300-byte message prints as "00-01-...-0F-...". An
            // empty array passes All and prints "".
            if (bytes.All(c => c >= 32 && c < 127))
                return "\"" + Encoding.ASCII.GetString(bytes) + "\"";
            return BitConverter.ToString(bytes.Take(16).ToArray()) + (bytes.Length > 16 ? "-..." : "");
        }
    }
}
