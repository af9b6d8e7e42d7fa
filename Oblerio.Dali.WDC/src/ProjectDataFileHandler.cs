/*
 * Converts a Solution to and from an XML document whose root Solution element holds one Module
 * element per module, each with its devices, groups, scenes and line structure. SaveSolution
 * writes devices under their class name, group and scene members by device name, and line contents
 * by device id; LoadSolution reads the same layout back through LoadProject, LoadDevice,
 * LoadMembers and LoadSection. Devices are loaded before groups, scenes and lines, because those
 * look devices up in Project.Devices by name or id. Any failure while reading yields null, or is
 * rethrown, for the whole solution rather than a partly loaded one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Oblerio.Dali.WDC.Data;
using Oblerio.Dali.WDC.Devices;

namespace Oblerio.Dali.WDC
{
    /// <summary>
    /// Reads and writes project files: an XML document Solution/Module with each module's devices,
    /// groups, scenes and lines.
    /// </summary>
    public class ProjectDataFileHandler
    {
        public Solution LoadSolution(Stream stream)
        {
            // Uses default reader settings, reports nothing and returns null on any failure.
            return LoadSolution(stream, null, null, false);
        }

        /// <summary>
        /// Reads a solution from the stream's current position; null when the stream holds no valid
        /// project file.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="settings">settings of the XML reader; null reads with the defaults</param>
        /// <param name="onError">told why a file did not load; may be null</param>
        /// <param name="throwOnError">throw instead of returning null</param>
        public Solution LoadSolution(Stream stream, XmlReaderSettings settings, Action<Exception> onError, bool throwOnError)
        {
            try
            {
                XElement root;
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    root = XDocument.Load(reader).Root;
                }

                // The name is compared without a namespace, so a Solution root in any XML
                // namespace is rejected.
                if (root.Name != "Solution")
                {
                    throw new InvalidDataException("No project file.");
                }

                var solution = new Solution();
                foreach (XElement moduleElement in root.Elements("Module"))
                {
                    // A missing PositionRelative attribute makes the cast throw and fails the
                    // whole load; Modules.Add, unlike AddNew, does not run the Solution's
                    // AddingNew handler, so the stored position is kept.
                    var module = new Module647 { PositionRelative = (int)moduleElement.Attribute("PositionRelative") };
                    LoadProject(module.Project, moduleElement);
                    solution.Modules.Add(module);
                }

                return solution;
            }
            catch (Exception ex)
            {
                // The callback runs before the rethrow, so it sees the error in both modes, and
                // throw; keeps the original stack trace.
                onError?.Invoke(ex);
                if (throwOnError)
                {
                    throw;
                }

                return null;
            }
        }

        public void SaveSolution(Solution solution, Stream stream)
        {
            // All 32 groups and 16 scenes are written, empty ones included, and lines refer to
            // devices only by id, so ids must stay unique within a module.
            new XDocument(new XElement("Solution", solution.Modules.Select(m => new XElement("Module",
                new XAttribute("PositionRelative", m.PositionRelative),
                new XAttribute("LastId", m.Project.LastId),
                new XElement("Devices", m.Project.Devices.Select(GetDeviceElement)),
                new XElement("Groups", m.Project.Groups.Select(g => new XElement("Group",
                    new XAttribute("Index", g.Index), new XAttribute("Name", g.Name), GetNameElements(g.DeviceNames)))),
                new XElement("Scenes", m.Project.Scenes.Select(s => new XElement("Scene",
                    new XAttribute("Index", s.Index), new XAttribute("Name", s.Name), GetNameElements(s.DeviceNames)))),
                new XElement("Lines", m.Project.Lines.Select(GetSectionElement)))))).Save(stream);
        }

        private static object GetNameElements(IEnumerable<string> names)
        {
            // Returned as object so that the XElement constructor flattens the sequence into one
            // Device child per name.
            return names.Select(n => new XElement("Device", new XAttribute("Name", n)));
        }

        private static XElement GetDeviceElement(Device device)
        {
            // The element name is the runtime class name, which LoadDevice switches on; a null
            // Address adds no attribute, Groups is the membership bitmask, and Scenes lists all 16
            // levels separated by commas, 255 marking no membership.
            return new XElement(device.GetType().Name,
                new XAttribute("Id", device.Id),
                new XAttribute("Name", device.Name ?? ""),
                device.Address == null ? null : new XAttribute("Address", device.Address),
                new XAttribute("DeviceType", device.DeviceType),
                new XAttribute("DeviceTypes", string.Join(",", device.DeviceTypes)),
                new XAttribute("Groups", device.SerializedGroups),
                new XAttribute("Scenes", string.Join(",", Enumerable.Range(0, 16).Select(device.GetSceneValue))),
                device.Parameters.Select(p => new XElement("Parameter", new XAttribute("Key", p.DefinitionPath), new XAttribute("Value", p.StringValue))),
                device.GetDirectChildItems().OfType<Device>().Select(GetDeviceElement));
        }

        private static XElement GetSectionElement(Section section)
        {
            // A device inside a section becomes a Device element carrying only its Id; any other
            // child is written recursively as a Section.
            return new XElement(section is Line ? "Line" : "Section",
                new XAttribute("Name", section.Name),
                section.GetDirectChildItems().Select(i => i is Device device
                    ? new XElement("Device", new XAttribute("Id", device.Id))
                    : GetSectionElement((Section)i)));
        }

        private static void LoadProject(Project project, XElement moduleElement)
        {
            // LastId is taken as stored, because devices are then added with newId false and keep
            // their saved ids.
            project.LastId = (uint)moduleElement.Attribute("LastId");
            foreach (XElement deviceElement in moduleElement.Element("Devices").Elements())
            {
                // Only top-level Devices elements join Project.Devices; nested child controls and
                // features stay among their parent's children.
                project.AddDeviceToProject(LoadDevice(project, deviceElement, null), false);
            }

            foreach (XElement groupElement in moduleElement.Element("Groups").Elements("Group"))
            {
                // Index selects one of the fixed 32 groups, and one outside 0 to 31 throws and
                // fails the load; Device.Groups already came from each device's bitmask, so this
                // fills only the group's own member lists.
                Group group = project.Groups[(int)groupElement.Attribute("Index")];
                group.Name = (string)groupElement.Attribute("Name");
                LoadMembers(project, groupElement, group.DeviceNames, group.DeviceGroupMember);
            }

            foreach (XElement sceneElement in moduleElement.Element("Scenes").Elements("Scene"))
            {
                Scene scene = project.Scenes[(int)sceneElement.Attribute("Index")];
                scene.Name = (string)sceneElement.Attribute("Name");
                LoadMembers(project, sceneElement, scene.DeviceNames, scene.DeviceSceneMember);
            }

            // Drops the default Line that the Project constructor added, so that only the file's
            // lines remain.
            project.Lines.Clear();
            foreach (XElement lineElement in moduleElement.Element("Lines").Elements("Line"))
            {
                var line = new Line(project, (string)lineElement.Attribute("Name"));
                LoadSection(project, line, lineElement);
                // Project.AddChild appends the line to Lines.
                project.AddChild(line);
            }
        }

        /// <summary>
        /// The members of a group or scene, by name and as the first device of that name.
        /// </summary>
        private static void LoadMembers(Project project, XElement element, List<string> names, List<Device> members)
        {
            // Every name is kept even when no device has it, so names and members can differ in
            // length.
            foreach (string name in element.Elements("Device").Select(e => (string)e.Attribute("Name")))
            {
                names.Add(name);
                // Take(1) adds at most the first device with that name in Devices order, so
                // duplicate names resolve to the first.
                members.AddRange(project.Devices.Where(d => d.Name == name).Take(1));
            }
        }

        private static void LoadSection(Project project, Section section, XElement sectionElement)
        {
            foreach (XElement element in sectionElement.Elements())
            {
                // Any element not named Section is read as a device reference by Id.
                if (element.Name == "Section")
                {
                    var child = new Section(section, (string)element.Attribute("Name"));
                    LoadSection(project, child, element);
                    section.AddChild(child);
                }
                else
                {
                    // A missing Id attribute throws; an id with no device in Project.Devices, such
                    // as that of a nested child, is skipped.
                    Device device = project.Devices.FirstOrDefault(d => d.Id == (uint)element.Attribute("Id"));
                    if (device != null)
                    {
                        // AddChild leaves Parent as it is, so the section is set as parent here.
                        device.Parent = section;
                        section.AddChild(device);
                    }
                }
            }
        }

        private static Device LoadDevice(Project project, XElement element, Device parent)
        {
            string name = (string)element.Attribute("Name");
            Device device;
            switch (element.Name.LocalName)
            {
                case nameof(ControlGear):
                    // Built with placeholder values and no project, so no new id is taken; the
                    // attributes read below overwrite them.
                    device = new ControlGear(null, name, null, null, 0, null);
                    break;
                case nameof(ControlDeviceMultiControl):
                    device = new ControlDeviceMultiControl(null, name, null, null, 0, null);
                    break;
                case nameof(ControlDeviceChildControl):
                    device = new ControlDeviceChildControl((ControlDeviceMultiControl)parent, name, 0);
                    break;
                case nameof(ControlDeviceFeature):
                    device = new ControlDeviceFeature(parent, 0);
                    break;
                case nameof(OsramMultiControl):
                    device = new OsramMultiControl(name, null);
                    break;
                case nameof(TridonicMultiControl):
                    device = new TridonicMultiControl(name, null);
                    break;
                default:
                    throw new InvalidDataException("Unknown device " + element.Name.LocalName + ".");
            }

            device.Id = (uint)element.Attribute("Id");
            // Reapplies the stored name, because the child control and feature constructors may
            // set it from the placeholder type 0; a name saved as empty stays empty.
            device.Name = name;
            device.Address = element.Attribute("Address") == null ? (byte?)null : byte.Parse(element.Attribute("Address").Value);
            device.DeviceType = byte.Parse(element.Attribute("DeviceType").Value);
            // RemoveEmptyEntries turns an empty attribute into an empty list.
            device.DeviceTypes.AddRange(element.Attribute("DeviceTypes").Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(byte.Parse));
            uint groups = (uint)element.Attribute("Groups");
            // Bit i selects group i, so a stored 9 gives groups 0 and 3.
            device.Groups.AddRange(project.Groups.Where(g => ((groups >> g.Index) & 1) != 0));
            // Fewer than 16 values make the loop below throw, and any beyond 16 are ignored.
            byte[] scenes = element.Attribute("Scenes").Value.Split(',').Select(byte.Parse).ToArray();
            for (int i = 0; i < 16; i++)
            {
                device.SetSceneValue(i, scenes[i]);
            }

            // Children load first with their own parameters, and the rebuild below keeps their
            // values because it reuses their existing entries.
            foreach (XElement childElement in element.Elements().Where(e => e.Name != "Parameter"))
            {
                device.AddChild(LoadDevice(project, childElement, device));
            }

            // The children are there already, so only the parameter lists are built.
            DeviceTypeDefinitions.UpdateParameterList(device);
            // Values start at their defaults; a stored key that matches no current setting is
            // ignored, and an empty or non-byte Value leaves the value null.
            foreach (XElement parameterElement in element.Elements("Parameter"))
            {
                var value = device.Parameters.FirstOrDefault(p => p.DefinitionPath == (string)parameterElement.Attribute("Key"));
                if (value != null)
                {
                    value.StringValue = (string)parameterElement.Attribute("Value");
                }
            }

            return device;
        }
    }
}
