using System.Collections.Generic;
using System.Linq;
using Oblerio.Dali.WDC.Data;
using Oblerio.Dali.WDC.Devices.DeviceParameter;

namespace Oblerio.Dali.WDC.Devices
{
    /// <summary>
    /// A DALI device of a project, or a child control or feature of one.
    /// </summary>
    public abstract class Device : Item
    {
        private readonly byte[] _sceneValues = Enumerable.Repeat((byte)255, 16).ToArray();

        /// <summary>
        /// With a project the device is added to it under a new id; deviceTypes (may be null) are
        /// added to DeviceTypes.
        /// </summary>
        protected Device(Item parent, string name, Project project, byte? address, byte deviceType, IEnumerable<byte> deviceTypes)
        {
            Parent = parent;
            Name = name;
            Address = address;
            DeviceType = deviceType;
            DeviceTypes = new List<byte>(deviceTypes ?? Enumerable.Empty<byte>());
            Groups = new List<Group>();
            ParameterList = new List<ParameterValue>();
            project?.AddDeviceToProject(this, true);
        }

        public uint Id { get; set; }

        /// <summary>
        /// The DALI short address (0 to 63), null when the device has none.
        /// </summary>
        public byte? Address { get; set; }

        /// <summary>
        /// The device type; 0xFF when the device has several, which DeviceTypes then lists. For
        /// control devices and child controls DeviceTypes lists the types of the children they
        /// call for.
        /// </summary>
        public byte DeviceType { get; set; }

        public List<byte> DeviceTypes { get; }

        public string DeviceTypeString
        {
            get { return DeviceTypeDefinitions.GetDefinition(this, DeviceType)?.Key ?? DeviceType.ToString(); }
        }

        public abstract ControlType ControlType { get; }

        public virtual bool HasGroups
        {
            get { return false; }
        }

        public virtual bool HasScenes
        {
            get { return false; }
        }

        public List<Group> Groups { get; }

        /// <summary>
        /// Bit i is set when the device is a member of group i.
        /// </summary>
        public uint SerializedGroups
        {
            get { return Groups.Aggregate(0u, (mask, g) => mask | (1u << g.Index)); }
        }

        public bool IsInGroup(int group)
        {
            return Groups.Any(g => g.Index == group);
        }

        public IEnumerable<ParameterValue> Parameters
        {
            get { return ParameterList; }
        }

        /// <summary>
        /// Built by DeviceTypeDefinitions.UpdateParameterList.
        /// </summary>
        internal List<ParameterValue> ParameterList { get; }

        public void AddDeviceType(byte deviceType)
        {
            DeviceTypes.Add(deviceType);
        }

        /// <summary>
        /// The level of the scene (0 to 15); 255 means the device is not in the scene.
        /// </summary>
        public byte GetSceneValue(int scene)
        {
            return _sceneValues[scene];
        }

        public void SetSceneValue(int scene, byte value)
        {
            _sceneValues[scene] = value;
        }

        public bool IsInScene(int scene)
        {
            return GetSceneValue(scene) != 255;
        }

        /// <summary>
        /// Null when the device has no value for this parameter.
        /// </summary>
        public ParameterValue GetParameterValue(Parameter parameter)
        {
            return ParameterList.FirstOrDefault(p => p.Definition == parameter);
        }
    }
}
