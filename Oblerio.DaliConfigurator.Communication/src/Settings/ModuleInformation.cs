namespace Oblerio.DaliConfigurator.Communication.Settings {
    /// <summary>
    /// This class represents the information's of a module.
    /// </summary>
    public class ModuleInformation {
        /// <summary>
        /// Gets or sets the position of the module within the node.
        /// </summary>
        public ushort AbsoluteModulePosition { get; set; }

        /// <summary>
        /// Gets or sets the process data input (to controller) byte offset.
        /// </summary>
        public uint ProcessDataInputByteOffset { get; set; }

        /// <summary>
        /// Gets or sets the process data output (from controller) byte offset.
        /// </summary>
        public uint ProcessDataOutputByteOffset { get; set; }
    }
}
