using System.Collections.Generic;
using System.Linq;
using Oblerio.Dali.WDC.Devices;

namespace Oblerio.Dali.WDC.Data
{
    /// <summary>
    /// A part of a line, holding further sections and devices.
    /// </summary>
    public class Section : Item
    {
        public Section(Item parent, string name)
        {
            Parent = parent;
            Name = name;
        }

        public IEnumerable<Section> Sections
        {
            get { return GetDirectChildItems().OfType<Section>(); }
        }

        public IEnumerable<string> DeviceNames
        {
            get { return GetDirectChildItems().OfType<Device>().Select(d => d.Name); }
        }
    }

    /// <summary>
    /// The top section of a project's line structure.
    /// </summary>
    public class Line : Section
    {
        public Line(Project project, string name)
            : base(project, name)
        {
        }
    }
}
