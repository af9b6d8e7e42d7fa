/*
 * Adapts the mailbox engine of MailboxBase to the device link. InitializeConnection binds either a
 * CWBCCommNET or a CModbusAPI, builds input and output MbxConfig from the settings, and starts the
 * mailbox through InitMailbox. The overrides report link state and pass byte transfers back to the
 * master service with its mailbox flag set. IsActive records whether setup succeeded and is
 * cleared by Disconnect.
 */
namespace Oblerio.DaliConfigurator.Communication.Mailbox
{
    using MBX_2_0;
    using Settings;
    using Oblerio.DaliConfigurator.Communication.Modbus;
    using Oblerio.WBCCommNET;

    public class Mbx20 : MailboxBase
    {
        private CWBCCommNET _wbc;
        private CModbusAPI _modbus;
        /// <summary>
        /// One priority value, 1, serves both mailbox directions and the state event message.
        /// </summary>
        private byte _priority = 1;
        private ICommunicationService _master;
        private uint _protocolId;

        private ConnectionSettings Settings { get; set; }

        public bool IsActive { get; set; }

        #region ctor
        public Mbx20(ConnectionSettings settings, ICommunicationService master)
        {
            this.Settings = settings;
            this.IsActive = false;
            this._master = master;
        }
        #endregion

        #region public functions
        /// <summary>
        /// Any other object type returns false before configuration, leaving IsActive unchanged;
        /// the two configs share priority and MailboxSize and differ only in mux channel count.
        /// </summary>
        public bool InitializeConnection(object connectionReference)
        {
            if (connectionReference is CWBCCommNET)
            {
                this._wbc = connectionReference as CWBCCommNET;
            }
            else if (connectionReference is CModbusAPI)
            {
                this._modbus = connectionReference as CModbusAPI;
            }
            else
            {
                return false;
            }
            var inConfig = new MbxConfig(this._priority, this.Settings.MailboxInputMuxChannels, this.Settings.MailboxSize);

            var outConfig = new MbxConfig(this._priority, this.Settings.MailboxOutputMuxChannels, this.Settings.MailboxSize);
            this.IsActive = this.InitMailbox(inConfig, outConfig);
            return this.IsActive;
        }

        /// <summary>
        /// Returns true on every path; when not yet connected, it only raises a STATE event, if a
        /// handler is set, carrying an MbxMessage built from _protocolId and the priority.
        /// </summary>
        protected override bool Connect()
        {
            if (this.GetConnected())
            {
                return true;
            }

            if (this.on_MBX_Evt != null)
            {
                var mbx = new MbxMessage(this._protocolId, this._priority);
                this.on_MBX_Evt(new MailboxEvent(MbxEnumerations.enmMBXEventID.STATE, 0, mbx));
            }
            return true;
        }

        /// <summary>
        /// A bound CWBCCommNET counts as connected at once and is checked first; for Modbus, the
        /// TCP client's state decides.
        /// </summary>
        private bool GetConnected()
        {
            var returnvalue = false;

            if (this._wbc != null)
            {
                return true;
            }

            if (this._modbus != null)
            {
                returnvalue = this._modbus.IsConnected();
            }
            return returnvalue;
        }

        /// <summary>
        /// Only clears IsActive; the bound link objects and their connections stay as they are.
        /// </summary>
        protected override void Disconnect()
        {
            this.IsActive = false;
        }

        protected override bool IsConnected()
        {
            return this.GetConnected();
        }

        public bool IsCommConnected()
        {
            return this.IsConnected();
        }

        protected override bool ReadInputBytes(ref byte[] bytes)
        {
            return this._master.ReadInputBytes(ref bytes, true);
        }

        protected override bool WriteOutputBytes(byte[] bytes)
        {
            return this._master.WriteOutputBytes(bytes, true);
        }
        #endregion
    }
}
