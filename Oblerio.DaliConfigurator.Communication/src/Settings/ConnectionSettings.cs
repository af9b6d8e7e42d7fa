namespace Oblerio.DaliConfigurator.Communication.Settings {
    /// <summary>
    /// This class represents connection settings needed to open and manage the communication with a module.
    /// </summary>
    public class ConnectionSettings {
        /// <summary>
        /// Represents the available connection types for the communication with a module.
        /// </summary>
        public enum ConnectType { Offline = 0, Ethernet = 1, Serial = 2 };

        /// <summary>
        /// Represents the available communication libraries.
        /// </summary>
        public enum ConnectLibrary { WbcCom = 0, Modbus = 1 };

        /// <summary>
        /// Gets or sets the type of communication connection.
        /// </summary>
        public ConnectType ConnectionType { get; set; }

        /// <summary>
        /// Gets or sets the library of communication connection.
        /// </summary>
        public ConnectLibrary ConnectionLibrary { get; set; }

        /// <summary>
        /// Gets or sets the address where the connection has to be initialized. (IP when <see cref="ConnectionType"/> is Ethernet, COM when <see cref="ConnectionType"/> is Serial)
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Gets or sets the module position.
        /// </summary>
        public ushort ModulePosition { get; set; }
        
        /// <summary>
        /// Gets or sets the size of the processdata image in bytes.
        /// </summary>
        public int ProcessDataImageSize { get; set; }

        /// <summary>
        /// Gets or sets the process data input byte offset (to controller).
        /// </summary>
        public uint ProcessDataInputByteOffset { get; set; }

        /// <summary>
        /// Gets or sets the process data output byte offset (from controller).
        /// </summary>
        public uint ProcessDataOutputByteOffset { get; set; }

        /// <summary>
        /// Gets or sets the mailbox input start offset.
        /// </summary>
        public int MailboxInputStartOffset { get; set; }

        /// <summary>
        /// Gets or sets the mailbox output start offset.
        /// </summary>
        public int MailboxOutputStartOffset { get; set; }

        /// <summary>
        /// Gets or sets the size of the mailbox.
        /// </summary>
        /// <value>
        /// The size of the mailbox.
        /// </value>
        public byte MailboxSize { get; set; }

        /// <summary>
        /// Gets or sets the mailbox input MUX channels.
        /// </summary>
        public byte MailboxInputMuxChannels { get; set; }

        /// <summary>
        /// Gets or sets the mailbox output MUX channels.
        /// </summary>
        public byte MailboxOutputMuxChannels { get; set; }

        /// <summary>
        /// Communication timeout
        /// </summary>
        public ushort CommunicationTimeout { get; set; }

        /// <summary>
        /// Restart (module) timeout
        /// </summary>
        public ushort RestartTimeout { get; set; }

        /// <summary>
        /// This defines the wating period after all IO-bytes are written to ZERO.
        /// </summary>
        public int WaitAfterZeroInMs { get; set; }
    }
}
