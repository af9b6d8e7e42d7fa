using System;
using System.Collections.Generic;

namespace Oblerio.Dali.WDC.Devices.DeviceParameter
{
    /// <summary>
    /// A device type: the settings it gives a device and, for control devices, whether it is an
    /// instance type or a feature type.
    /// </summary>
    public class DeviceTypeDefinition
    {
        internal DeviceTypeDefinition(string key, Type baseType, byte? deviceType, MultiType multiType, params Parameter[] settings)
        {
            Key = key;
            BaseType = baseType;
            DeviceType = deviceType;
            MultiType = multiType;
            Settings = settings;
            foreach (Parameter setting in settings)
            {
                setting.Parent = this;
            }
        }

        public string Key { get; }

        /// <summary>
        /// The DALI device, instance or feature type number; null for the settings every device of
        /// the base type has.
        /// </summary>
        public byte? DeviceType { get; }

        public MultiType MultiType { get; }
        public IEnumerable<Parameter> Settings { get; }

        /// <summary>
        /// The device class the type belongs to (type numbers of control gear and control devices
        /// overlap).
        /// </summary>
        internal Type BaseType { get; }

        public bool IsControlDeviceInstanceType()
        {
            return MultiType == MultiType.Instance;
        }

        public bool IsControlDeviceFeatureType()
        {
            return MultiType == MultiType.Feature;
        }
    }

    /// <summary>
    /// A setting of a device type, stored in the device from DTR0 with Command.
    /// </summary>
    public class Parameter
    {
        internal Parameter(string key, byte command, byte defaultValue, bool canWriteBroadcast = false, bool isReadOnly = false)
        {
            Key = key;
            Command = command;
            DefaultValue = defaultValue;
            CanWriteBroadcast = canWriteBroadcast;
            IsReadOnly = isReadOnly;
        }

        public string Key { get; }
        public byte Command { get; }
        public byte DefaultValue { get; }
        public bool CanWriteBroadcast { get; }
        public bool IsReadOnly { get; }
        public DeviceTypeDefinition Parent { get; internal set; }
    }

    /// <summary>
    /// The value a device has for a parameter.
    /// </summary>
    public class ParameterValue
    {
        public ParameterValue(Parameter definition, byte? value)
        {
            Definition = definition;
            Value = value;
        }

        public Parameter Definition { get; }
        public byte? Value { get; private set; }

        /// <summary>
        /// "type key.setting key", e.g. "ControlGear.MaxLevel".
        /// </summary>
        public string DefinitionPath
        {
            get { return Definition.Parent.Key + "." + Definition.Key; }
        }

        /// <summary>
        /// Empty when the value is not set; a text that is no byte value clears it.
        /// </summary>
        public string StringValue
        {
            get { return Value?.ToString() ?? ""; }
            set { Value = byte.TryParse(value, out byte b) ? b : (byte?)null; }
        }
    }
}
