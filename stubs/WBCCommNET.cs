// Stands in for the vendor's WBC library, Oblerio.WBCCommNET: process image, register and control
// mode access over a CWBCConnection to the in-process ControllerNode.
namespace Oblerio.WBCCommNET
{
    using Oblerio.WBCConnection;
    using Oblerio.WBCErrors;
    using Stubs;

    /// <summary>
    /// Process image access is by word offset into the node's images; in terminal control mode it
    /// is into the process data of that one module, from its first byte. Registers are those of
    /// the connected module position. Failed calls set GetLastError.
    /// </summary>
    public class CWBCCommNET
    {
        private readonly CWBCConnection m_Connection;
        private bool m_ControlMode;
        private NodeModule m_TerminalControlModule;
        private uint m_LastError;

        public CWBCCommNET(CWBCConnection connection)
        {
            this.m_Connection = connection;
        }

        public bool ReadProcessInput(uint wordOffset, ushort[] words)
        {
            return this.AccessProcessImage(true, false, wordOffset, words);
        }

        public bool ReadProcessOutput(uint wordOffset, ushort[] words)
        {
            return this.AccessProcessImage(false, false, wordOffset, words);
        }

        public bool WriteProcessOutput(uint wordOffset, ushort[] words)
        {
            return this.AccessProcessImage(false, true, wordOffset, words);
        }

        public bool ReadRegister(uint tableNo, uint startRegister, ushort[] registers)
        {
            NodeModule module = this.GetConnectedModule();
            return module != null && this.Check(module.ReadRegisters(tableNo, startRegister, registers), CWBCErrors.OutOfRange);
        }

        public bool WriteRegister(uint tableNo, uint startRegister, ushort[] registers)
        {
            NodeModule module = this.GetConnectedModule();
            return module != null && this.Check(module.WriteRegisters(tableNo, startRegister, registers), CWBCErrors.OutOfRange);
        }

        public void EnableControlMode()
        {
            if (this.GetNode() != null)
                this.m_ControlMode = true;
        }

        public bool DisableControlMode()
        {
            bool wasEnabled = this.m_ControlMode;
            this.m_ControlMode = false;
            return this.Check(wasEnabled, CWBCErrors.NotEnabled);
        }

        public bool IsControlMode()
        {
            return this.m_ControlMode;
        }

        public bool IsControlModeActive()
        {
            return this.m_ControlMode;
        }

        /// <summary>
        /// The stand-in controller's runtime is of the kind that supports terminal control mode.
        /// </summary>
        public bool IsCoDeSysV3Active()
        {
            return this.GetNode() != null;
        }

        public bool GetTerminalControlModeStatus(ref ushort type, ref ushort terminalControlMode, ref ushort disableWriteSupport)
        {
            if (this.GetNode() == null)
                return false;
            type = 0;
            terminalControlMode = (ushort)(this.m_TerminalControlModule != null ? 1 : 0);
            disableWriteSupport = 0;
            return true;
        }

        /// <summary>
        /// Takes the module at modulePosition into terminal control mode. Enable mode, replace
        /// mode and replace data (what the controller's program would see meanwhile) have no
        /// program to act on here.
        /// </summary>
        public bool EnableTerminalControlMode(uint modulePosition, ushort enableMode, ushort replaceMode, byte[] replaceData)
        {
            ControllerNode node = this.GetNode();
            if (node == null)
                return false;
            if (this.m_ControlMode)
                return this.Check(false, CWBCErrors.ControlModeAlreadyEnabled);
            NodeModule module = modulePosition == 0 ? null : node.AtPosition(modulePosition);
            if (module == null)
                return this.Check(false, CWBCErrors.InvalidPosition);
            if (this.m_TerminalControlModule != null && this.m_TerminalControlModule != module)
                return this.Check(false, CWBCErrors.TerminalControlModeOnOtherModule);
            this.m_TerminalControlModule = module;
            return true;
        }

        public bool DisableTerminalControlMode()
        {
            bool wasEnabled = this.m_TerminalControlModule != null;
            this.m_TerminalControlModule = null;
            return this.Check(wasEnabled, CWBCErrors.NotEnabled);
        }

        public uint GetLastError()
        {
            return this.m_LastError;
        }

        private bool AccessProcessImage(bool input, bool write, uint wordOffset, ushort[] words)
        {
            ControllerNode node = this.GetNode();
            if (node == null)
                return false;
            byte[] image = input ? node.InputImage : node.OutputImage;
            int byteBase = 0;
            int byteCount = image.Length;
            NodeModule module = this.m_TerminalControlModule;
            if (module != null)
            {
                byteBase = input ? module.InputByteOffset : module.OutputByteOffset;
                byteCount = input ? module.InputByteCount : module.OutputByteCount;
            }
            bool done = write ? node.WriteWords(image, byteBase, byteCount, wordOffset, words) : node.ReadWords(image, byteBase, byteCount, wordOffset, words);
            return this.Check(done, CWBCErrors.OutOfRange);
        }

        private ControllerNode GetNode()
        {
            ControllerNode node = this.m_Connection.Node;
            if (node == null)
                this.m_LastError = CWBCErrors.NotOpen;
            return node;
        }

        private NodeModule GetConnectedModule()
        {
            ControllerNode node = this.GetNode();
            if (node == null)
                return null;
            if (!this.m_Connection.IsConnected(this.m_Connection.ModulePos()))
            {
                this.m_LastError = CWBCErrors.NotConnected;
                return null;
            }
            return node.AtPosition(this.m_Connection.ModulePos());
        }

        private bool Check(bool done, uint error)
        {
            if (!done)
                this.m_LastError = error;
            return done;
        }
    }
}
