using System.Collections.Generic;
using System.Linq;
using Oblerio.Dali.WDC.Data;

namespace Oblerio.Dali.WDC.Devices
{
    /// <summary>
    /// A device made of several controls.
    /// </summary>
    public abstract class MultiControl : Device
    {
        protected MultiControl(Item parent, string name, Project project, byte? address, byte deviceType, IEnumerable<byte> deviceTypes)
            : base(parent, name, project, address, deviceType, deviceTypes)
        {
        }

        public override ControlType ControlType
        {
            get { return ControlType.Gear; }
        }

        /// <summary>
        /// The position of a child control among the child controls (the instance number); features
        /// are not counted.
        /// </summary>
        public override int IndexOf(Item item)
        {
            return GetDirectChildItems().OfType<ControlDeviceChildControl>().ToList().IndexOf(item as ControlDeviceChildControl);
        }
    }

    /// <summary>
    /// A DALI control device (IEC 62386-103) with its instances (child controls) and features.
    /// </summary>
    public class ControlDeviceMultiControl : MultiControl
    {
        public ControlDeviceMultiControl(Item parent, string name, Project project, byte? address, byte deviceType, IEnumerable<byte> deviceTypes)
            : base(parent, name, project, address, deviceType, deviceTypes)
        {
        }

        public IEnumerable<Device> Children
        {
            get { return GetDirectChildItems().OfType<Device>(); }
        }

        public void AddDevice(ControlDeviceChildControl device)
        {
            AddChild(device);
        }
    }

    /// <summary>
    /// An instance of a control device; its DeviceType is the instance type.
    /// </summary>
    public class ControlDeviceChildControl : Device
    {
        public ControlDeviceChildControl(ControlDeviceMultiControl parent, string name, byte instanceType)
            : base(parent, name, null, null, instanceType, null)
        {
            Name = name ?? DeviceTypeString;
        }

        public override ControlType ControlType
        {
            get { return ControlType.Gear; }
        }
    }

    /// <summary>
    /// A feature of a control device or of one of its instances; its DeviceType is the feature type.
    /// </summary>
    public class ControlDeviceFeature : Device
    {
        public ControlDeviceFeature(Device parent, byte featureType)
            : base(parent, null, null, null, featureType, null)
        {
            Name = DeviceTypeString;
        }

        public override ControlType ControlType
        {
            get { return ControlType.Gear; }
        }
    }

    /// <summary>
    /// A multi-control of the Osram family.
    /// </summary>
    public class OsramMultiControl : MultiControl
    {
        public OsramMultiControl(string name, Item parent)
            : base(parent, name, null, null, 0, null)
        {
        }
    }

    /// <summary>
    /// A multi-control of the Tridonic family.
    /// </summary>
    public class TridonicMultiControl : MultiControl
    {
        public TridonicMultiControl(string name, Item parent)
            : base(parent, name, null, null, 0, null)
        {
        }
    }
}
