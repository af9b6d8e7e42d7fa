using System.ComponentModel;

namespace Oblerio.Dali.WDC.Data
{
    /// <summary>
    /// The projects of all 753-647 DALI modules of one controller.
    /// </summary>
    public class Solution
    {
        public Solution()
        {
            Modules = new BindingList<Module647>();
            // AddNew appends a module after the last one.
            Modules.AddingNew += (sender, e) => e.NewObject = new Module647 { PositionRelative = Modules.Count + 1 };
        }

        public BindingList<Module647> Modules { get; }
    }

    /// <summary>
    /// A 753-647 DALI module with its project.
    /// </summary>
    public class Module647
    {
        public Module647()
        {
            Project = new Project();
        }

        /// <summary>
        /// 1-based position among the controller's 647 modules.
        /// </summary>
        public int PositionRelative { get; set; }

        public Project Project { get; }
    }
}
