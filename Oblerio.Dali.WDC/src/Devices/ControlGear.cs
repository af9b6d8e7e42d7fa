/*
 * Models DALI control gear as a Device that hands all its constructor arguments to the base
 * constructor, which registers it in a given project under a new id.
 */
using System.Collections.Generic;
using Oblerio.Dali.WDC.Data;

namespace Oblerio.Dali.WDC.Devices
{
    /// <summary>
    /// DALI control gear (IEC 62386-102), e.g. an LED driver.
    /// </summary>
    public class ControlGear : Device
    {
        public ControlGear(Item parent, string name, Project project, byte? address, byte deviceType, IEnumerable<byte> deviceTypes)
            : base(parent, name, project, address, deviceType, deviceTypes)
        {
        }

        public override ControlType ControlType
        {
            get { return ControlType.MultiMaster; }
        }

        /// <summary>
        /// Being true, this makes Project.AddDeviceToGroup also add the group to this device's own
        /// Groups list.
        /// </summary>
        public override bool HasGroups
        {
            get { return true; }
        }

        public override bool HasScenes
        {
            get { return true; }
        }
    }
}
