using System.ComponentModel;

namespace Oblerio.Dali.WDC.Utils
{
    /// <summary>
    /// The binding list that holds the devices of a project.
    /// </summary>
    public class SortableBindingList<T> : BindingList<T>
    {
    }
}
