/*
 * Models the individual change records attached to a device and turns each one into a Change XML
 * element. Each subclass fixes its ChangeType and extends GetElement by calling the base version
 * first, so attributes come out in the order Type, NewValue, then any subclass extras.
 * DifferencesDevice builds these objects when reading a file, and DifferencesModule calls
 * GetElement when writing one. The Extensions helper turns attribute text into enum values for the
 * readers.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Oblerio.Dali.DaliDifferencesFile
{
    public enum ChangeType
    {
        Address,
        Name,
        DeviceType,
        Parameter,
        FeatureParameter,
        Group,
        Scene,
        Added,
        Removed,
        OnlyDeleteDevices,
        // Keep this last, if new Enum values are added
        BaseType
    }

    #region Base change and helpers
    public class Change
    {
        /// <summary>
        /// Subclasses override this with a fixed value. A plain Change returns default(ChangeType),
        /// which is Address, the first member.
        /// </summary>
        public virtual ChangeType Type { get; }

        public virtual XElement GetElement()
        {
            var element = new XElement("Change");

            // XAttribute writes the enum by its name, e.g. "Scene", and ParseEnum reads that name
            // back.
            element.Add(new XAttribute("Type", this.Type));

            return element;
        }
    }

    public class ChangeValueBase : Change
    {
        public string NewValue { get; set; }

        public override XElement GetElement()
        {
            var element = base.GetElement();

            // NewValue must be set before this is called, because XAttribute throws
            // ArgumentNullException on a null value. The same holds for OldValue in the
            // subclasses.
            element.Add(new XAttribute("NewValue", this.NewValue));

            return element;
        }
    }

    public class ChangeBaseType : Change
    {
        public override ChangeType Type => ChangeType.BaseType;
    }

    public class ChangeAddress : ChangeValueBase
    {
        public override ChangeType Type => ChangeType.Address;

        public string OldValue { get; set; }

        public override XElement GetElement()
        {
            // For example, OldValue "3" and NewValue "5" produce <Change Type="Address"
            // NewValue="5" OldValue="3" />.
            var element = base.GetElement();

            element.Add(new XAttribute("OldValue", this.OldValue));
            
            return element;
        }
    }

    public class ChangeName : ChangeValueBase
    {
        public override ChangeType Type => ChangeType.Name;

        public string OldValue { get; set; }

        public override XElement GetElement()
        {
            var element = base.GetElement();

            element.Add(new XAttribute("OldValue", this.OldValue));

            return element;
        }
    }

    public class ChangeDeviceType : ChangeValueBase
    {
        public override ChangeType Type => ChangeType.DeviceType;
    }

    public class ChangeParameter : ChangeValueBase
    {
        /// <summary>
        /// Unlike the other subclasses, the type is stored per instance, so one class serves both
        /// Parameter and FeatureParameter.
        /// </summary>
        private ChangeType _type;
        public override ChangeType Type => _type;
        public string Key { get; private set; }
        public int? InstanceIndex { get; private set; }
        public override XElement GetElement()
        {
            var element = base.GetElement();

            element.Add(new XAttribute("Key", this.Key));
            // The attribute is written only when an index is present, and the reader treats a
            // missing attribute as null.
            if (this.InstanceIndex != null)
            {
                element.Add(new XAttribute("InstanceIndex", this.InstanceIndex));
            }

            return element;
        }

        public ChangeParameter(string key, string newValue, int? instanceIndex = null)
        {
            this._type = ChangeType.Parameter;
            this.Key = key;
            this.NewValue = newValue;
            this.InstanceIndex = instanceIndex;
        }

        /// <summary>
        /// Builds a normal parameter change, then the object initializer overwrites the private
        /// _type. This is allowed because the initializer runs inside this class.
        /// </summary>
        public static ChangeParameter ForFeature(string key, string newValue, int? instanceIndex = null)
        {
            return new ChangeParameter(key, newValue, instanceIndex) { _type = ChangeType.FeatureParameter };
        }
    }

    public class ChangeGroup : ChangeValueBase
    {
        public override ChangeType Type => ChangeType.Group;
    }

    public class ChangeScene : ChangeValueBase
    {
        public override ChangeType Type => ChangeType.Scene;
        public int Index { get; set; }
        public override XElement GetElement()
        {
            var element = base.GetElement();

            element.Add(new XAttribute("Index", this.Index));

            return element;
        }
    }

    public class ChangeAdded : Change
    {
        public override ChangeType Type => ChangeType.Added;
    }

    public class ChangeRemoved : Change
    {
        public override ChangeType Type => ChangeType.Removed;
    }
    #endregion

    internal static class Extensions
    {
        /// <summary>
        /// Enum.Parse is called with ignoreCase true, so "scene" and "Scene" both match. Unknown
        /// text throws ArgumentException, which callers let propagate.
        /// </summary>
        public static T ParseEnum<T>(this string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }
    }
}
