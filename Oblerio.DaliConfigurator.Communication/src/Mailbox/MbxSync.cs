/*
 * Event args holding the mailbox state cast from an int; the members are declared out of numeric
 * order, with Ready as 3 and WaitReset as 4.
 */
using System;

namespace Oblerio.DaliConfigurator.Communication.Mailbox
{
    public class MbxSync : EventArgs
    {
        public enum MbxState
        {
            InitializationError = 0,
            InitializationRunning = 1,
            WaitReset = 4,
            SynchronizationRunning = 2,
            Ready = 3
        }

        public MbxState State { get; private set; }

        public MbxSync(int state)
        {
            this.State = (MbxState)state;
        }
    }
}
