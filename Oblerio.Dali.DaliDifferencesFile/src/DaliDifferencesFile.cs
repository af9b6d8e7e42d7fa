/*
 * Reads and writes a differences document whose root Differences element holds Modules/Module
 * entries. Load clears Modules, then builds each DifferencesModule through GetDifferencesModule,
 * which hands devices, groups, scenes and the line tree to their own element constructors. Save
 * rebuilds the same structure from each module's GetElement, so a loaded file can be saved back in
 * the same shape. Read failures surface as DaliDifferencesFileException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Oblerio.Dali.DaliDifferencesFile
{
    public class DaliDifferencesFile : IDaliDifferencesFile
    {
        protected DifferencesModule GetDifferencesModule(XElement moduleElement)
        {
            try
            {
                // LogicalIndex and LastId are required: the explicit casts throw when the
                // attribute is missing or is not a valid number.
                var module = new DifferencesModule((int)moduleElement.Attribute("LogicalIndex"));
                module.LastId = (uint)moduleElement.Attribute("LastId");
                if (moduleElement.Element("Change") != null)
                {
                    // Only the first Change child is read, and only its Type attribute. ParseEnum
                    // throws for an unknown name.
                    module.Change = moduleElement.Element("Change").Attribute("Type").Value.ParseEnum<ChangeType>();
                }

                var devicesElement = moduleElement.Element("Devices");
                // Each child of Devices is passed on whatever its name is, and DifferencesDevice
                // rejects element names it does not know.
                if (devicesElement != null && devicesElement.HasElements)
                {
                    foreach (var deviceElement in devicesElement.Elements())
                    {
                        module.Devices.Add(GetDifferencesDevice(deviceElement));
                    }
                }
            
                foreach (var groupElement in moduleElement.Elements("Groups").FirstOrDefault().Elements("Group"))
                {
                    module.Groups.Add(GetDifferencesGroup(groupElement));
                }
            
                foreach (var sceneElement in moduleElement.Elements("Scenes").FirstOrDefault().Elements("Scene"))
                {
                    module.Scenes.Add(GetDifferencesScene(sceneElement));
                }

                var linesElement = moduleElement.Elements("Lines").FirstOrDefault();
                module.Line = GetDifferencesLine(linesElement);
                
                return module;
            }
            catch (Exception ex)
            {
                // Every failure is wrapped here with the original as the inner exception. This
                // includes DaliDifferencesFileMissingAttributeException thrown from the nested
                // constructors.
                throw new DaliDifferencesFileException("Error getting module differences.", ex);
            }
        }
        
        protected DifferencesDevice GetDifferencesDevice(XElement deviceElement)
        {
            return new DifferencesDevice(deviceElement);
        }

        protected DifferencesGroup GetDifferencesGroup(XElement groupElement)
        {
            return new DifferencesGroup(groupElement);
        }

        protected DifferencesScene GetDifferencesScene(XElement sceneElement)
        {
            return new DifferencesScene(sceneElement);
        }

        protected DifferencesLine GetDifferencesLine(XElement linesElement)
        {
            if (linesElement == null) // for backwards compatibility when differences file did not contain any line elements
            {
                return new DifferencesLine("Line");
            }

            // A Lines element with no Line child passes null, which the DifferencesLine
            // constructor rejects with ArgumentNullException.
            return new DifferencesLine(linesElement.Element("Line"));
        }

        #region Default implementation

        public DaliDifferencesFile()
        {
            this.Modules = new List<DifferencesModule>();
        }

        public void Load(Stream diffFile)
        {
            try
            {
                // Modules is cleared first, so a failed load leaves it holding only the modules
                // parsed before the error.
                this.Modules.Clear();

                var diff = XDocument.Load(diffFile);
                // The path is relative to the document node, so the root element must be named
                // Differences.
                var moduleElements = diff.XPathSelectElements("./Differences/Modules/Module");
                foreach (var moduleElement in moduleElements)
                {
                    this.Modules.Add(GetDifferencesModule(moduleElement));
                }
            }
            catch (DaliDifferencesFileException)
            {
                // Errors already wrapped by GetDifferencesModule pass through unchanged. Anything
                // else, such as malformed XML, is wrapped together with its message.
                throw;
            }
            catch (Exception ex)
            {
                throw new DaliDifferencesFileException($"Could not load differences file: {ex.Message}", ex);
            }
        }

        public void Save(Stream diffOutput)
        {
            var doc = new XDocument();

            var root = new XElement("Differences");

            // Produces the same Differences/Modules/Module path that Load selects.
            root.Add(new XElement("Modules", this.Modules.Select(m => m.GetElement())));

            doc.Add(root);

            doc.Save(diffOutput);
        }

        public IList<DifferencesModule> Modules { get; }

        public int TotalChangeCount
        {
            get
            {
                // Counts one for a module-level Change plus each device change; groups, scenes and
                // lines add nothing. For example, a module with Change set and two devices holding
                // 1 and 3 changes gives 5.
                return this.Modules.Sum(m => (m.Change != null ? 1 : 0) + m.Devices.Sum(d => d.Changes.Count));
            }
        }
        #endregion
    }

    public class DaliDifferencesFileMissingAttributeException : DaliDifferencesFileException
    {
        /// <summary>
        /// The message names the attribute, e.g. "Key", so the caller can see which one was absent
        /// or unusable.
        /// </summary>
        public DaliDifferencesFileMissingAttributeException(string attributeName) : base($"Invalid change entry: Attribute \"{attributeName}\" not found or not valid.")
        {

        }
    }

    public class DaliDifferencesFileInvalidDataException : DaliDifferencesFileException
    {
        public DaliDifferencesFileInvalidDataException(string message) : base(message)
        {

        }
    }
}
