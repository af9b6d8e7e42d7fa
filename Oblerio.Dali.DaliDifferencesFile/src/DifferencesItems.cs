/*
 * Holds a module's named, indexed groups and scenes plus its nested line and section tree, each
 * referring to devices by id only. SimpleItem reads and writes the Name, Index and Devices shape
 * shared by groups and scenes, and subclasses supply the element name. DifferencesSection reads
 * its own subsections recursively, while DifferencesModule does the matching write. A missing Name
 * or Index raises DaliDifferencesFileMissingAttributeException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Oblerio.Dali.DaliDifferencesFile
{
    public class SimpleItem
    {
        public string Name { get; }
        public int Index { get; }
        public IList<DifferencesDeviceRef> Devices { get; }

        /// <summary>
        /// Subclasses must override this, because GetElement uses it as the element name and an
        /// XElement cannot be built with a null name.
        /// </summary>
        protected virtual string ElementName => null;

        protected SimpleItem(string name, int index, IEnumerable<DifferencesDeviceRef> devices)
        {
            this.Name = name;
            this.Index = index;
            // The device sequence is copied into a new list, so later changes to the caller's
            // sequence do not show up here.
            this.Devices = devices.ToList();
        }

        protected SimpleItem(XElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }

            // The string cast yields null instead of throwing when the attribute is absent, hence
            // the explicit check.
            this.Name = (string)element.Attribute("Name");
            if (this.Name == null)
            {
                throw new DaliDifferencesFileMissingAttributeException("Name");
            }

            // group index can be 0
            if (element.Attribute("Index") == null)
            {
                throw new DaliDifferencesFileMissingAttributeException("Index");
            }

            this.Index = (int)element.Attribute("Index");

            this.Devices = new List<DifferencesDeviceRef>();
            var devicesElements = element.Elements("Devices").ToList();
            if (devicesElements.Any())
            {
                // Id elements are gathered across all Devices children. Each is cast to uint and
                // throws if it is not a valid unsigned number.
                foreach (var idElement in devicesElements.Elements("Id"))
                {
                    this.Devices.Add(new DifferencesDeviceRef((uint)idElement));
                }
            }
        }

        public XElement GetElement()
        {
            return new XElement(
                this.ElementName,
                new XAttribute("Name", this.Name),
                new XAttribute("Index", this.Index),
                this.Devices.Count > 0 ? new XElement("Devices", this.Devices.Select(i => new XElement("Id", i.Id))) : null);
        }
    }

    public class DifferencesGroup : SimpleItem
    {
        protected override string ElementName => "Group";

        public DifferencesGroup(string name, int index, IEnumerable<DifferencesDeviceRef> devices)
            : base(name, index, devices)
        {
        }

        public DifferencesGroup(XElement element) : base(element)
        {
        }
    }

    public class DifferencesScene : SimpleItem
    {
        protected override string ElementName => "Scene";
        public DifferencesScene(string name, int index, IEnumerable<DifferencesDeviceRef> devices)
            : base(name, index, devices)
        {
        }

        public DifferencesScene(XElement element) : base(element)
        {
        }
    }

    /// <summary>
    /// Root of a module's line tree. Only its element name differs from a plain section, and its
    /// children are read as plain DifferencesSection objects.
    /// </summary>
    public class DifferencesLine : DifferencesSection
    {
        public override string ElementName => "Line";

        public DifferencesLine(string name) : base(name)
        {
        }

        public DifferencesLine(XElement element) : base(element)
        {
        }
    }

    public class DifferencesSection
    {
        public virtual string ElementName => "Section";

        public DifferencesSection(string name) : this()
        {
            this.Name = name;
        }

        /// <summary>
        /// Both public constructors chain here, so Sections and Devices are never null.
        /// </summary>
        private DifferencesSection()
        {
            this.Sections = new List<DifferencesSection>();
            this.Devices = new List<DifferencesDeviceRef>();
        }

        public string Name { get; }
        public IList<DifferencesSection> Sections { get; }
        public IList<DifferencesDeviceRef> Devices { get; }

        public DifferencesSection(XElement element) : this()
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            this.Name = (string)element.Attribute("Name");
            if (this.Name == null)
            {
                throw new DaliDifferencesFileMissingAttributeException("Name");
            }

            // Sections and Devices are optional, and the lists stay empty when they are absent.
            // Recursion goes as deep as the nesting in the file.
            var sectionsElement = element.Element("Sections");
            if (sectionsElement != null)
            {
                foreach (var sectionElement in sectionsElement.Elements("Section"))
                {
                    this.Sections.Add(new DifferencesSection(sectionElement));
                }
            }

            var devicesElement = element.Element("Devices");
            if (devicesElement != null)
            {
                foreach (var idElement in devicesElement.Elements("Id"))
                {
                    this.Devices.Add(new DifferencesDeviceRef((uint)idElement));
                }
            }
        }
    }

    /// <summary>
    /// Refers to a device by id only; nothing here checks that a device with that id exists in the
    /// module.
    /// </summary>
    public class DifferencesDeviceRef
    {
        public DifferencesDeviceRef(uint id)
        {
            this.Id = id;
        }

        public uint Id { get; }
    }
}
