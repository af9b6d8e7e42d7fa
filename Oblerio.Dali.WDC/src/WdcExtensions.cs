using System.Collections.Generic;
using System.Linq;
using Oblerio.Dali.WDC.Devices;
using Oblerio.Dali.WDC.Devices.DeviceParameter;
using Oblerio.Dali.WDC.Utils;
using Oblerio.DaliConfigurator.Communication;
using Oblerio.DaliConfigurator.Communication.Enumerations;

namespace Oblerio.Dali.WDC
{
    /// <summary>
    /// Writes settings and scenes to the DALI devices over a module's mailbox, and the device
    /// helpers of writing a project.
    /// </summary>
    public static class WdcExtensions
    {
        /// <summary>
        /// Writes each value that is not read-only into DTR0 and stores it with the value's command:
        /// control gear by gear configuration command, instances and features of a control device by
        /// control device configuration. A null device writes by broadcast (control gear). Each value
        /// counts one step, a broadcast value one for each device it reaches (BroadcastDeviceCount);
        /// in emulation mode nothing is sent.
        /// </summary>
        public static void WriteSettingsToDevice(Device device, ICommunicationService communication, IEnumerable<ParameterValue> values, WdcProgress progress, bool waitForResponse)
        {
            foreach (ParameterValue value in values.Where(v => !v.Definition.IsReadOnly))
            {
                if (progress?.IsEmulationMode != true && value.Value != null)
                {
                    byte deviceType = value.Definition.Parent.DeviceType ?? 0;
                    if (device == null)
                    {
                        communication.ModuleCommunicationService.BroadcastConfig(value.Value.Value, deviceType, value.Definition.Command, waitForResponse);
                    }
                    else if (device is ControlGear)
                    {
                        communication.ModuleCommunicationService.SendGearConfigCommand(deviceType, value.Value.Value, device.Address.Value, value.Definition.Command, waitForResponse);
                    }
                    else
                    {
                        communication.ModuleCommunicationService.ControlDeviceConfig(GetMainDevice(device).Address.Value, GetInstanceByte(device), new byte?[] { value.Value }, value.Definition.Command, waitForResponse);
                    }
                }

                UpdateProgress(progress, ProgressReportGranularity.Parameter, device == null ? progress?.BroadcastDeviceCount ?? 0 : 1, null);
            }
        }

        /// <summary>
        /// Adds countUp to the progress and reports the message when the granularity is within the
        /// progress's (Module the coarsest, Parameter the finest). A null progress is left alone, a
        /// null message only counts.
        /// </summary>
        public static void UpdateProgress(WdcProgress progress, ProgressReportGranularity granularity, uint countUp, string message)
        {
            if (progress == null)
            {
                return;
            }

            progress.ActualProgress += countUp;
            if (message != null && granularity <= progress.ProgressReportGranularity)
            {
                progress.Report(new WriteProgressValue(progress.ActualProgress, progress.MaxProgress, message));
            }
        }

        /// <summary>
        /// Writes the device's level of the scene (0 to 15).
        /// </summary>
        public static void WriteSceneToDevice(this ICommunicationService communication, Device device, int scene, bool waitForResponse)
        {
            communication.ModuleCommunicationService.SceneAssignement(device.Address.Value, AddressType.ShortAddressCmd, (byte)scene, device.GetSceneValue(scene), true, waitForResponse);
        }

        /// <summary>
        /// Fails when two devices of one kind (control gear, control devices) share a short address:
        /// the bus cannot tell them apart.
        /// </summary>
        public static ReadWriteCheck CanPerformReadWriteOperation(SortableBindingList<Device> devices)
        {
            return new ReadWriteCheck(!devices.Where(d => d.Address != null).GroupBy(d => new { d.Address, IsControlDevice = d is ControlDeviceMultiControl }).Any(g => g.Count() > 1));
        }

        /// <summary>
        /// A device can be read and written when it, or the device it belongs to, has a short address.
        /// </summary>
        public static bool CanReadWrite(this Device device)
        {
            return GetMainDevice(device).Address != null;
        }

        /// <summary>
        /// The one value all devices of the set that have the parameter share, which a broadcast can
        /// write; null when none has it or their values differ.
        /// </summary>
        public static ParameterValue GetParameterValue(this IEnumerable<Device> devices, Parameter parameter)
        {
            List<ParameterValue> values = devices.Select(d => d.GetParameterValue(parameter)).Where(v => v != null).ToList();
            return values.Count > 0 && values.All(v => v.StringValue == values[0].StringValue) ? values[0] : null;
        }

        /// <summary>
        /// The devices that have the parameters of the device type.
        /// </summary>
        public static IEnumerable<Device> WithParamType(this IEnumerable<Device> devices, DeviceTypeDefinition definition)
        {
            return devices.Where(d => d.Parameters.Any(p => p.Definition.Parent == definition));
        }

        /// <summary>
        /// The devices followed by all their children, flattened.
        /// </summary>
        public static IEnumerable<T> GetAllChildren<T>(this IEnumerable<Device> devices) where T : Device
        {
            return devices.SelectMany(d => new[] { d }.Concat(d.GetDirectChildItems().OfType<Device>().GetAllChildren<Device>())).OfType<T>();
        }

        private static Device GetMainDevice(Device device)
        {
            while (device.Parent is Device parent)
            {
                device = parent;
            }

            return device;
        }

        /// <summary>
        /// An instance is addressed by its number, the control device by 0xFE; a feature through the
        /// instance or device it belongs to.
        /// </summary>
        private static byte GetInstanceByte(Device device)
        {
            Device owner = device is ControlDeviceFeature ? (Device)device.Parent : device;
            return owner is ControlDeviceChildControl ? (byte)owner.Parent.IndexOf(owner) : (byte)0xFE;
        }
    }

    /// <summary>
    /// The result of CanPerformReadWriteOperation.
    /// </summary>
    public class ReadWriteCheck
    {
        public ReadWriteCheck(bool success)
        {
            Success = success;
        }

        public bool Success { get; }
    }
}
