/*
 * Collects everything recorded for one module and writes it as a Module element: its optional
 * module-level change, last id, groups, scenes, line tree and changed devices. DaliDifferencesFile
 * fills it when loading and calls GetElement when saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Oblerio.Dali.DaliDifferencesFile
{
    public class DifferencesModule
    {
        /// <summary>
        /// Null means there is no module-level change. When set, it writes a Change element and
        /// adds one to TotalChangeCount.
        /// </summary>
        public ChangeType? Change { get; set; }
        public int LogicalIndex { get; }
        public uint LastId { get; set; }
        public IList<DifferencesGroup> Groups { get; private set; }
        public IList<DifferencesScene> Scenes { get; private set; }
        public DifferencesLine Line { get; set; }
        public IList<DifferencesDevice> Devices { get; }

        public DifferencesModule(int logicalIndex)
        {
            this.LogicalIndex = logicalIndex;
            this.Groups = new List<DifferencesGroup>();
            this.Scenes = new List<DifferencesScene>();
            this.Devices = new List<DifferencesDevice>();
            // Starts with an empty section named "Line", the same default used when a file has no
            // Lines element.
            this.Line = new DifferencesLine("Line");
        }

        public void AddDevice(DifferencesDevice device)
        {
            // Devices without changes are dropped silently, so callers can pass in every device
            // they checked.
            if (device.Changes.Count > 0)
            {
                this.Devices.Add(device);
            }
        }

        public void RemoveDevice(DifferencesDevice device)
        {
            // Adds a Removed change, then adds the device without checking whether it is already
            // in the list. A device added earlier therefore appears twice.
            device.AddChange(new ChangeRemoved());
            this.Devices.Add(device);
        }

        private IEnumerable<XElement> GetDeviceElements()
        {
            foreach (var device in this.Devices)
            {
                yield return new XElement(
                    device.BaseTypeName,
                    new XAttribute("Id", device.Id),
                    device.Changes.Select(c => c.GetElement()));
            }
        }

        internal XElement GetElement()
        {
            var moduleElement = new XElement("Module",
                new XAttribute("LogicalIndex", this.LogicalIndex),
                new XAttribute("LastId", this.LastId));

            // XElement.Add ignores null, so no Change element is written when Change is unset.
            moduleElement.Add(this.Change == null ? null : new XElement("Change", new XAttribute("Type", this.Change.Value)));

            // Groups, Scenes, Devices and Lines are always written, even when empty, which
            // supplies the Groups and Scenes elements GetDifferencesModule reads.
            moduleElement.Add(new XElement("Groups", Groups.Select(g => g.GetElement())));

            moduleElement.Add(new XElement("Scenes", Scenes.Select(s => s.GetElement())));

            moduleElement.Add(new XElement("Devices", GetDeviceElements()));

            moduleElement.Add(new XElement("Lines", GetSection(this.Line)));

            return moduleElement;
        }

        private XElement GetSection(DifferencesSection section)
        {
            // Recurses through nested sections, writing each one with its own ElementName, which
            // is "Section" for plain sections.
            return new XElement(
                section.ElementName,
                new XAttribute("Name", section.Name),
                section.Sections.Count > 0 ? new XElement("Sections", section.Sections.Select(GetSection)) : null,
                section.Devices.Count > 0 ? new XElement("Devices", section.Devices.Select(i => new XElement("Id", i.Id))) : null);
        }
    }
}
