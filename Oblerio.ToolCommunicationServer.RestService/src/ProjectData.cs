using System.Runtime.Serialization;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Contains information about a project to open.
    /// </summary>
    [DataContract(Namespace = "")]
    [ContractDocumentation("Contains information about an open project (or for opening a project).")]
    public class ProjectData
    {
        /// <summary>
        /// The file system path to the project file.
        /// </summary>
        [DataMember(Name = "path", EmitDefaultValue = false, IsRequired = false)]
        [ContractDocumentation("The path (file system) to the project file. Use either this or uri, not both.")]
        public string Path { get; set; }

        /// <summary>
        /// The URI to the project file. In Solution Builder mode this is a partially qualified URI relative to
        /// SolutionBuilderDefaultProjectPath instead of a file system path.
        /// </summary>
        [DataMember(Name = "uri", EmitDefaultValue = false, IsRequired = false)]
        [ContractDocumentation("The URI to the project file in Solution Builder mode. Use either this or path, not both.")]
        public string Uri { get; set; }

        /// <summary>
        /// An IP address for an associated device.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "deviceIpAddress")]
        [ContractDocumentation("The IP address of the controller. Usage of this depends on the configurator.")]
        public string ControllerIpAddress { get; set; }

        /// <summary>
        /// A callback URI in REST notation which can be used to report results to a mothership.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "callbackRestUri")]
        [ContractDocumentation("The REST URI for a callback. Usage of this depends on the configurator.")]
        public string CallbackRestUri { get; set; }

        /// <summary>
        /// A controller ID.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "deviceId")]
        [ContractDocumentation("The device ID of the device to open. Usage of this depends on the configurator.")]
        public string ControllerId { get; set; }
    }
}
