using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WpfMultiSelectTreeView;

namespace MultiSelectTreeViewExample {
	/// <summary>
	/// A window built in code: a MultiSelectTreeView with a few nested entries and a label that
	/// shows the selected entries whenever the selection changes.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main() {
			var treeView = new MultiSelectTreeView();
			foreach (var floor in new[] { "Ground floor", "First floor" }) {
				var floorItem = new TreeViewItem { Header = floor, IsExpanded = true };
				foreach (var room in new[] { "Hall", "Office", "Kitchen" })
					floorItem.Items.Add(new TreeViewItem { Header = floor + " / " + room });
				treeView.Items.Add(floorItem);
			}

			var label = new Label { Content = "Selected: none" };
			treeView.SelectedItemsChanged += (sender, e) =>
				label.Content = "Selected: " + string.Join(", ", treeView.SelectedItems.Select(item => item.ToString()));

			var panel = new DockPanel();
			DockPanel.SetDock(label, Dock.Bottom);
			panel.Children.Add(label);
			panel.Children.Add(treeView);

			var window = new Window { Title = "MultiSelectTreeView example", Width = 400, Height = 300, Content = panel };
			new Application().Run(window);
		}
	}
}
