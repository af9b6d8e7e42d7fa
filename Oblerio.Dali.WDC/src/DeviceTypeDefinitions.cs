using System.Collections.Generic;
using System.Linq;
using Oblerio.Dali.WDC.Devices;
using Oblerio.Dali.WDC.Devices.DeviceParameter;
using Oblerio.DaliConfigurator.Communication.Enumerations;

namespace Oblerio.Dali.WDC
{
    /// <summary>
    /// The DALI device types this library knows, with their settings.
    /// </summary>
    public static class DeviceTypeDefinitions
    {
        public static IEnumerable<DeviceTypeDefinition> DeviceTypes { get; } = new[]
        {
            // IEC 62386-102, all control gear: DTR0 stored with STORE THE DTR AS ...
            new DeviceTypeDefinition("ControlGear", typeof(ControlGear), null, MultiType.None,
                new Parameter("MaxLevel", (byte)GearCommand.StoreTheDtrAsMaxLevel, 254, true),
                new Parameter("MinLevel", (byte)GearCommand.StoreTheDtrAsMinLevel, 1, true),
                new Parameter("SystemFailureLevel", (byte)GearCommand.StoreTheDtrAsSystemFailureLevel, 254, true),
                new Parameter("PowerOnLevel", (byte)GearCommand.StoreTheDtrAsPowerOnLevel, 254, true),
                new Parameter("FadeTime", (byte)GearCommand.StoreTheDtrAsFadeTime, 0, true),
                new Parameter("FadeRate", (byte)GearCommand.StoreTheDtrAsFadeRate, 7, true),
                new Parameter("PhysicalMinLevel", (byte)GearCommand.QueryPhysicalMinimumLevel, 1, isReadOnly: true)),
            // IEC 62386-202, emergency lighting (device type 1)
            new DeviceTypeDefinition("Emergency", typeof(ControlGear), 1, MultiType.None,
                new Parameter("EmergencyLevel", (byte)GearCommand.StoreDtrAsEmergencyLevel, 254, true),
                new Parameter("ProlongTime", (byte)GearCommand.StoreProlongTime, 0, true)),
            // IEC 62386-103, the control device itself (instance byte 0xFE)
            new DeviceTypeDefinition("ControlDevice", typeof(ControlDeviceMultiControl), 0xFE, MultiType.None,
                new Parameter("OperatingMode", 0x18, 0)),
            // IEC 62386-301, push buttons (instance type 1): SET ... TIMER (DTR0)
            new DeviceTypeDefinition("PushButton", typeof(ControlDeviceChildControl), 1, MultiType.Instance,
                new Parameter("ShortTimer", 0x00, 25),
                new Parameter("DoubleTimer", 0x01, 0),
                new Parameter("RepeatTimer", 0x02, 8),
                new Parameter("StuckTimer", 0x03, 20)),
            // IEC 62386-303, occupancy sensors (instance type 3)
            new DeviceTypeDefinition("OccupancySensor", typeof(ControlDeviceChildControl), 3, MultiType.Instance,
                new Parameter("HoldTimer", 0x21, 90),
                new Parameter("ReportTimer", 0x22, 20),
                new Parameter("DeadtimeTimer", 0x23, 2)),
            // IEC 62386-304, light sensors (instance type 4)
            new DeviceTypeDefinition("LightSensor", typeof(ControlDeviceChildControl), 4, MultiType.Instance,
                new Parameter("Hysteresis", 0x31, 5),
                new Parameter("HysteresisMin", 0x33, 10)),
            // Feature type 32, feedback; its command code is this library's own
            new DeviceTypeDefinition("Feedback", typeof(ControlDeviceFeature), 32, MultiType.Feature,
                new Parameter("FeedbackVolume", 0x20, 0))
        };

        public static IEnumerable<Parameter> AllParameters
        {
            get { return DeviceTypes.SelectMany(d => d.Settings); }
        }

        /// <summary>
        /// The definition of the type number for the device's class, null when there is none.
        /// </summary>
        internal static DeviceTypeDefinition GetDefinition(Device device, byte deviceType)
        {
            return DeviceTypes.FirstOrDefault(d => d.DeviceType == deviceType && d.BaseType.IsInstanceOfType(device));
        }

        public static void UpdateParameterList(IEnumerable<Device> devices)
        {
            foreach (Device device in devices.ToList())
            {
                UpdateParameterList(device);
            }
        }

        /// <summary>
        /// Builds the parameter list of the device and its children from their types, keeping the
        /// values of parameters they already had. A control device gets the instances and features
        /// its DeviceTypes call for that it does not have yet, an instance its features.
        /// </summary>
        public static void UpdateParameterList(Device device)
        {
            if (device is ControlDeviceMultiControl || device is ControlDeviceChildControl)
            {
                foreach (IGrouping<byte, byte> types in device.DeviceTypes.GroupBy(t => t))
                {
                    bool isFeature = DeviceTypes.Any(d => d.DeviceType == types.Key && d.IsControlDeviceFeatureType());
                    if (!isFeature && !(device is ControlDeviceMultiControl && DeviceTypes.Any(d => d.DeviceType == types.Key && d.IsControlDeviceInstanceType())))
                    {
                        continue;
                    }

                    int count = device.GetDirectChildItems().OfType<Device>().Count(c => c.DeviceType == types.Key && c is ControlDeviceFeature == isFeature);
                    for (int i = count; i < types.Count(); i++)
                    {
                        device.AddChild(isFeature ? (Device)new ControlDeviceFeature(device, types.Key) : new ControlDeviceChildControl((ControlDeviceMultiControl)device, null, types.Key));
                    }
                }
            }

            // Several types are listed in DeviceTypes when DeviceType is 0xFF.
            List<byte> ownTypes = device.DeviceType == 0xFF ? device.DeviceTypes : new List<byte> { device.DeviceType };
            List<ParameterValue> values = DeviceTypes
                .Where(d => d.BaseType.IsInstanceOfType(device) && (d.DeviceType == null || ownTypes.Contains(d.DeviceType.Value)))
                .SelectMany(d => d.Settings)
                .Select(s => device.GetParameterValue(s) ?? new ParameterValue(s, s.DefaultValue))
                .ToList();
            device.ParameterList.Clear();
            device.ParameterList.AddRange(values);

            foreach (Device child in device.GetDirectChildItems().OfType<Device>())
            {
                UpdateParameterList(child);
            }
        }
    }
}
