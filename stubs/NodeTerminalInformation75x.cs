// Stands in for the vendor's WBC library, Oblerio.NodeTerminalInformation75x: the node scan over a
// CWBCConnection to the in-process ControllerNode.
namespace Oblerio.NodeTerminalInformation75x
{
    using System;
    using System.Collections.Generic;
    using Oblerio.WBCConnection;
    using Stubs;

    /// <summary>
    /// Scans the node of an open connection: the coupler first, then the modules in node order,
    /// then one closing entry for the end of the node.
    /// </summary>
    public class CNodeHandler75x : IDisposable
    {
        private CWBCConnection m_Connection;
        private List<CModuleInfo> m_ModuleInfos;

        public void Initialize(CWBCConnection connection)
        {
            this.m_Connection = connection;
        }

        public bool DoNodeScan()
        {
            ControllerNode node = this.m_Connection != null ? this.m_Connection.Node : null;
            if (node == null)
                return false;
            this.m_ModuleInfos = new List<CModuleInfo> { new CCouplerInfo(node.Coupler) };
            foreach (NodeModule module in node.Modules)
            {
                this.m_ModuleInfos.Add(new CModuleInfo(module));
            }
            this.m_ModuleInfos.Add(new CModuleInfo(0, 0, 0, "End of node"));
            return true;
        }

        public bool FillNodeInformation(List<CModuleInfo> moduleInfos)
        {
            if (this.m_ModuleInfos == null)
                return false;
            moduleInfos.AddRange(this.m_ModuleInfos);
            return true;
        }

        public void Dispose()
        {
            this.m_Connection = null;
            this.m_ModuleInfos = null;
        }
    }

    /// <summary>
    /// One entry of a node scan; offsets are bit offsets into the process images.
    /// </summary>
    public class CModuleInfo
    {
        private readonly uint m_SubbusId;
        private readonly uint m_InputOffset;
        private readonly uint m_OutputOffset;
        private readonly string m_Description;

        internal CModuleInfo(NodeModule module)
            : this(module.SubbusId, (uint)module.InputByteOffset * 8, (uint)module.OutputByteOffset * 8, module.Description)
        {
        }

        internal CModuleInfo(uint subbusId, uint inputOffset, uint outputOffset, string description)
        {
            this.m_SubbusId = subbusId;
            this.m_InputOffset = inputOffset;
            this.m_OutputOffset = outputOffset;
            this.m_Description = description;
        }

        public uint SubbusId()
        {
            return this.m_SubbusId;
        }

        public uint InputOffset()
        {
            return this.m_InputOffset;
        }

        public uint OutputOffset()
        {
            return this.m_OutputOffset;
        }

        public string Description()
        {
            return this.m_Description;
        }
    }

    public class CCouplerInfo : CModuleInfo
    {
        internal CCouplerInfo(NodeModule coupler)
            : base(coupler)
        {
        }
    }
}
