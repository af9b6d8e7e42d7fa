using System.Collections.Generic;
using Oblerio.Dali.WDC.Devices;

namespace Oblerio.Dali.WDC.Data
{
    /// <summary>
    /// One of the 32 groups of a project (0 to 15 DALI groups, 16 to 31 the module's virtual
    /// groups); its members are kept by name and as devices.
    /// </summary>
    public class Group
    {
        public Group(int index)
        {
            Index = index;
            Name = "Group " + index;
            DeviceNames = new List<string>();
            DeviceGroupMember = new List<Device>();
        }

        public string Name { get; set; }
        public int Index { get; }
        public List<string> DeviceNames { get; }
        public List<Device> DeviceGroupMember { get; }
    }

    /// <summary>
    /// One of the 16 scenes of a project; the level of each device is kept by the device.
    /// </summary>
    public class Scene
    {
        public Scene(int index)
        {
            Index = index;
            Name = "Scene " + index;
            DeviceNames = new List<string>();
            DeviceSceneMember = new List<Device>();
        }

        public string Name { get; set; }
        public int Index { get; }
        public List<string> DeviceNames { get; }
        public List<Device> DeviceSceneMember { get; }
    }
}
