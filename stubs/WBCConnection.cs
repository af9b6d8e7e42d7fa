// Stands in for the vendor's WBC library, Oblerio.WBCConnection: the link to a controller. It
// reaches the in-process ControllerNode of a loopback address; nothing goes over the network.
namespace Oblerio.WBCConnection
{
    using System.Net;
    using Stubs;

    /// <summary>
    /// A link to a controller and a connection to one of its module positions (0 is the coupler).
    /// </summary>
    public class CWBCConnection
    {
        private readonly string m_ConnectionType;
        private readonly string m_Address;
        private bool m_IsConnected;
        private uint m_ModulePosition;

        /// <summary>
        /// The timeouts and the last argument are kept by the library; calls to the in-process node
        /// do not wait, so the stand-in has no use for them.
        /// </summary>
        public CWBCConnection(string connectionType, string address, ushort communicationTimeout, ushort restartTimeout, int option)
        {
            this.m_ConnectionType = connectionType;
            this.m_Address = address;
        }

        /// <summary>
        /// The node while the link is open, otherwise null.
        /// </summary>
        internal ControllerNode Node { get; private set; }

        /// <summary>
        /// Opens the link: only "TCPIP" to a loopback address reaches a controller here (no serial
        /// port has one).
        /// </summary>
        public bool Open()
        {
            IPAddress address;
            if (this.m_ConnectionType != "TCPIP" || !IPAddress.TryParse(this.m_Address, out address) || !IPAddress.IsLoopback(address))
                return false;
            this.Node = ControllerNode.Get(this.m_Address);
            return true;
        }

        public bool IsOpen()
        {
            return this.Node != null;
        }

        public bool Connect(ushort modulePosition)
        {
            if (this.Node == null || this.Node.AtPosition(modulePosition) == null)
                return false;
            this.m_ModulePosition = modulePosition;
            this.m_IsConnected = true;
            return true;
        }

        /// <summary>
        /// True while connected to this module position.
        /// </summary>
        public bool IsConnected(uint modulePosition)
        {
            return this.Node != null && this.m_IsConnected && this.m_ModulePosition == modulePosition;
        }

        public uint ModulePos()
        {
            return this.m_ModulePosition;
        }

        public void Disconnect()
        {
            this.m_IsConnected = false;
        }

        public void Close()
        {
            this.m_IsConnected = false;
            this.Node = null;
        }
    }
}
