using System.Collections.Generic;

namespace Oblerio.Dali.WDC.Data
{
    /// <summary>
    /// A node of a project: lines, sections and devices, and the child controls and features of a
    /// device.
    /// </summary>
    public abstract class Item
    {
        private readonly List<Item> _children = new List<Item>();

        public string Name { get; set; }

        /// <summary>
        /// Set by the constructors of lines, sections and child devices, or by the caller; AddChild
        /// leaves it as it is.
        /// </summary>
        public Item Parent { get; set; }

        public virtual void AddChild(Item item)
        {
            _children.Add(item);
        }

        public IEnumerable<Item> GetDirectChildItems()
        {
            return _children;
        }

        public virtual int IndexOf(Item item)
        {
            return _children.IndexOf(item);
        }
    }
}
