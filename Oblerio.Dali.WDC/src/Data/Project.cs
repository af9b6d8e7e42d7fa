using System.Collections.Generic;
using System.Linq;
using Oblerio.Dali.WDC.Devices;
using Oblerio.Dali.WDC.Utils;

namespace Oblerio.Dali.WDC.Data
{
    /// <summary>
    /// The DALI project of one module: devices, groups, scenes and the line structure.
    /// </summary>
    public class Project : Item
    {
        public Project()
        {
            Devices = new SortableBindingList<Device>();
            Groups = Enumerable.Range(0, 32).Select(i => new Group(i)).ToArray();
            Scenes = Enumerable.Range(0, 16).Select(i => new Scene(i)).ToArray();
            Lines = new List<Line>();
            AddChild(new Line(this, "Line"));
        }

        public SortableBindingList<Device> Devices { get; }
        public Group[] Groups { get; }
        public Scene[] Scenes { get; }
        public List<Line> Lines { get; }

        /// <summary>
        /// The highest device id handed out in this project.
        /// </summary>
        public uint LastId { get; set; }

        /// <summary>
        /// The children of a project are its lines.
        /// </summary>
        public override void AddChild(Item item)
        {
            Lines.Add((Line)item);
        }

        /// <summary>
        /// With newId the device gets the next id (LastId + 1); otherwise it keeps its own.
        /// </summary>
        public void AddDeviceToProject(Device device, bool newId)
        {
            if (newId)
            {
                device.Id = ++LastId;
            }

            Devices.Add(device);
        }

        /// <summary>
        /// Adds the device to the group's members at position (null: at the end), and a device
        /// that has groups also gets the group.
        /// </summary>
        public void AddDeviceToGroup(Device device, Group group, int? position)
        {
            if (device.HasGroups && !device.Groups.Contains(group))
            {
                device.Groups.Add(group);
            }

            group.DeviceGroupMember.Insert(position ?? group.DeviceGroupMember.Count, device);
            group.DeviceNames.Insert(position ?? group.DeviceNames.Count, device.Name);
        }

        /// <summary>
        /// Adds the device to the scene's members; its level for the scene is set with
        /// Device.SetSceneValue.
        /// </summary>
        public void AddDeviceToScene(Device device, Scene scene)
        {
            scene.DeviceSceneMember.Add(device);
            scene.DeviceNames.Add(device.Name);
        }
    }
}
