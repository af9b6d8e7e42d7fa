/*
 * Holds the changes recorded for one device, identified by its base type and numeric id. The XML
 * constructor maps the element name to a DifferencesDeviceBaseType and reads Id. It then turns
 * each Change child into a typed Change object through AddChangeByElement, which checks the
 * attributes each change type needs. The other constructor starts an empty device that callers
 * fill with AddChange. DifferencesModule writes the device back using BaseTypeName as the element
 * name, which is what the XML constructor's switch matches.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Oblerio.Dali.DaliDifferencesFile
{
    /// <summary>
    /// Member names double as XML element names through BaseTypeName, so renaming one changes the
    /// file format.
    /// </summary>
    public enum DifferencesDeviceBaseType
    {
        ControlGear,
        ControlDeviceMultiControl,
        OsramMultiControl,
        TridonicMultiControl
    }

    public class DifferencesDevice
    {
        public DifferencesDevice(DifferencesDeviceBaseType baseType, uint id)
        {
            this.Changes = new List<Change>();
            this.BaseType = baseType;
            this.Id = id;
        }

        public DifferencesDevice(XElement deviceElement)
        {
            if (deviceElement == null)
            {
                throw new ArgumentNullException(nameof(deviceElement));
            }

            this.Changes = new List<Change>();

            // Elements is lazy: the children are walked only in the loop below, after the base
            // type has been set.
            var changeElements = deviceElement.Elements("Change");
            // Matching uses the local name and is case-sensitive, so only these four exact element
            // names are accepted.
            switch (deviceElement.Name.LocalName)
            {
                case "ControlGear":
                    this.BaseType = DifferencesDeviceBaseType.ControlGear;
                    break;
                case "ControlDeviceMultiControl":
                    this.BaseType = DifferencesDeviceBaseType.ControlDeviceMultiControl;
                    break;
                case "OsramMultiControl":
                    this.BaseType = DifferencesDeviceBaseType.OsramMultiControl;
                    break;
                case "TridonicMultiControl":
                    this.BaseType = DifferencesDeviceBaseType.TridonicMultiControl;
                    break;
                default:
                    throw new DaliDifferencesFileInvalidDataException($"Unknown base type {deviceElement.Name.LocalName}.");
            }

            // The cast throws when Id is missing or is not a valid unsigned number.
            this.Id = (uint)deviceElement.Attribute("Id");

            foreach (var changeElement in changeElements)
            {
                this.AddChangeByElement(changeElement);
            }
        }
        
        public DifferencesDeviceBaseType BaseType { get; }

        public string BaseTypeName => this.BaseType.ToString();

        public uint Id { get; }

        public IList<Change> Changes { get; }

        /// <summary>
        /// Appends the change as given, with no checking or de-duplication.
        /// </summary>
        public void AddChange(Change change)
        {
            this.Changes.Add(change);
        }

        #region Private helper functions

        private void AddChangeByElement(XElement changeElement)
        {
            // Get the ChangeType attribute
            if (changeElement.Attribute("Type") == null)
            {
                throw new DaliDifferencesFileMissingAttributeException("Type");
            }

            var type = changeElement.Attribute("Type").Value.ParseEnum<ChangeType>();
            // Added, Removed and BaseType carry no value, so they are accepted before NewValue
            // becomes required.
            if (type == ChangeType.Added)
            {
                this.AddChange(new ChangeAdded());
                return;
            }

            if (type == ChangeType.Removed)
            {
                this.AddChange(new ChangeRemoved());
                return;
            }

            if (type == ChangeType.BaseType)
            {
                this.AddChange(new ChangeBaseType());
                return;
            }

            // Stays null for a type that has no case below, such as OnlyDeleteDevices. Such an
            // entry is dropped, but it must still carry a NewValue attribute first.
            Change change = null;

            // new value attribute is required for other change types
            var newValueAttribute = changeElement.Attribute("NewValue");
            if (newValueAttribute == null)
            {
                throw new DaliDifferencesFileMissingAttributeException("NewValue");
            }

            // NewValue is kept as raw text; none of the change types parse it.
            var newValue = newValueAttribute.Value;

            switch (type)
            {
                case ChangeType.DeviceType:
                    change = new ChangeDeviceType { NewValue = newValue };
                    break;

                case ChangeType.Group:
                    change = new ChangeGroup { NewValue = newValue };
                    break;

                case ChangeType.Address:
                case ChangeType.Name:
                    {
                        // old value required for address and name changes
                        var oldValueAttribute = changeElement.Attribute("OldValue");
                        if (oldValueAttribute == null)
                        {
                            throw new DaliDifferencesFileMissingAttributeException("OldValue");
                        }

                        var oldValue = oldValueAttribute.Value;

                        if (type == ChangeType.Name)
                        {
                            change = new ChangeName { OldValue = oldValue, NewValue = newValue };
                        }
                        else
                        {
                            change = new ChangeAddress { OldValue = oldValue, NewValue = newValue };
                        }
                        break;
                    }

                case ChangeType.Scene:
                    {
                        // index attribute is required for scene changes
                        if (changeElement.Attribute("Index") == null)
                        {
                            throw new DaliDifferencesFileMissingAttributeException("Index");
                        }

                        // Throws FormatException when Index is not an integer.
                        var index = (int)changeElement.Attribute("Index");

                        change = new ChangeScene { Index = index, NewValue = newValue };
                        break;
                    }

                case ChangeType.Parameter:
                case ChangeType.FeatureParameter:
                    {
                        change = this.GetParameterChangeByElement(type == ChangeType.FeatureParameter, changeElement, newValue);
                        break;
                    }
            }

            if (change != null)
            {
                this.AddChange(change);
            }
        }

        /// <summary>
        /// Shared by Parameter and FeatureParameter; isFeature picks which Type the result reports.
        /// </summary>
        private ChangeParameter GetParameterChangeByElement(bool isFeature, XElement changeElement, string newValue)
        {
            // Key attribute is required for parameter or featureparameter changes
            var keyAttribute = changeElement.Attribute("Key");
            if (keyAttribute == null)
            {
                throw new DaliDifferencesFileMissingAttributeException("Key");
            }

            var key = keyAttribute.Value;

            // InstanceIndex is optional, but when present it must parse as an integer. For
            // example, InstanceIndex="2" gives 2, and no attribute gives null, which
            // ChangeParameter.GetElement then omits.
            int? instanceIndex = changeElement.Attribute("InstanceIndex") == null
                ? (int?)null
                : (int)changeElement.Attribute("InstanceIndex");

            return isFeature ?
                ChangeParameter.ForFeature(key, newValue, instanceIndex) :
                new ChangeParameter(key, newValue, instanceIndex);
        }
        #endregion
    }
}
