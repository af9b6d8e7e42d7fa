/*
 * A TreeView subclass that keeps its own multi-selection by setting an attached boolean on each
 * TreeViewItem container, apart from the single built-in IsSelected. The mouse preview handlers
 * and the base SelectedItemChanged notification all lead into ChangeSelection. ChangeSelection
 * reads the Ctrl and Shift keys and applies a plain, toggle or range selection over the
 * depth-first list of generated containers. _lastSelected is the anchor for Shift ranges across
 * calls, and _dragTest carries the pressed item from mouse down to the later move or up.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WpfMultiSelectTreeView {
	public sealed class MultiSelectTreeView : TreeView
	{
		public static readonly DependencyProperty IsItemSelectedProperty = DependencyProperty.RegisterAttached("IsItemSelected", typeof(Boolean), typeof(MultiSelectTreeView));

		public static void SetIsItemSelected(UIElement element, Boolean value) { element.SetValue(IsItemSelectedProperty, value); }
		/// <summary>
		/// A null element gives false instead of throwing, so lookup results can be passed straight
		/// in.
		/// </summary>
		public static Boolean GetIsItemSelected(UIElement element) { return element != null && (Boolean)element.GetValue(IsItemSelectedProperty); }

		private static bool IsCtrlPressed {
			get { return Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl); }
		}

		private static bool IsShiftPressed {
			get { return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift); }
		}

		public event EventHandler SelectedItemsChanged;

		private void OnSelectedItemsChanged() {
			if (SelectedItemsChanged != null)
				SelectedItemsChanged(this, new EventArgs());
		}

		public IEnumerable<object> SelectedItems {
			// Walks all generated containers, including those under collapsed parents, in
			// depth-first order, and yields each flagged container's Header; items whose
			// containers were never generated are left out.
			get { return GetTreeViewItems(this, true).Where(GetIsItemSelected).Select(treeViewItem => treeViewItem.Header); }
		}

		private Point _dragStartPoint;
		private TreeViewItem _dragTest;
		private TreeViewItem _lastSelected;
		private TreeViewItem _actualSelected;

		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			_dragTest = null;
			base.OnPreviewMouseDown(e);
			var src = e.OriginalSource as FrameworkElement;
			// A press on a Shape, Grid or Border returns early unless that element's Name is "Bd",
			// so neither selection nor drag tracking starts.
			if (src == null || src.Name != "Bd")
				if (e.OriginalSource is Shape || e.OriginalSource is Grid || e.OriginalSource is Border)
					return;

			var treeViewItem = GetTreeViewItemAt(e.OriginalSource as FrameworkElement);
			// A right press on an unflagged item sets the built-in IsSelected, which reaches
			// OnSelectedItemChanged; because the left button is up there, ChangeSelection runs.
			// Left presses only record the item, and selection waits for mouse up or a drag.
			if (e.ChangedButton == MouseButton.Right && e.ButtonState == MouseButtonState.Pressed) {
				if (treeViewItem != null && !GetIsItemSelected(treeViewItem))
					treeViewItem.IsSelected = true;
			}
			else {
				if (treeViewItem != null)
					_dragTest = treeViewItem;
			}
			_dragStartPoint = e.GetPosition(null);
		}

		protected override void OnPreviewMouseMove(MouseEventArgs e) {
			if (_dragTest != null) {
				var point = _dragStartPoint - e.GetPosition(null);
				// Once the pointer passes the system drag distance, an unflagged pressed item is
				// selected so the drag carries it; an item that is already flagged keeps the
				// existing multi-selection intact.
				if (Math.Abs(point.X) >= SystemParameters.MinimumHorizontalDragDistance || Math.Abs(point.Y) > SystemParameters.MinimumVerticalDragDistance) {
					if (!GetIsItemSelected(_dragTest))
						ChangeSelection(_dragTest.Header, _dragTest.Header);
				}
			}
			base.OnPreviewMouseMove(e);
		}

		protected override void OnPreviewMouseUp(MouseButtonEventArgs e) {
			base.OnPreviewMouseUp(e);
			var treeViewItem = GetTreeViewItemAt(e.OriginalSource as FrameworkElement);
			// Selection on release happens only when the press and the release land on the same
			// container.
			if (_dragTest != null && treeViewItem != null && _dragTest == treeViewItem) {
				ChangeSelection(treeViewItem.Header, treeViewItem.Header);
			}
			_dragTest = null;
		}

		protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<Object> e) {
			base.OnSelectedItemChanged(e);
			// While the left button is down, the mouse handlers own selection, so this path stays
			// out to avoid applying a click twice.
			if (Mouse.LeftButton != MouseButtonState.Pressed) {
				ChangeSelection(e.OldValue, e.NewValue);
			}
		}

		public void SelectSingleItem(object item)
		{
			var container = GetTreeViewItem(this, item);
			if (container != null) {
				// The lookup matches by DataContext, but ChangeSelection matches containers by
				// Header.
				ChangeSelection(item, item);
				container.IsSelected = true;
				container.BringIntoView();
			}
		}

		private void ChangeSelection(object oldValue, object newValue) {
			var ctrl = IsCtrlPressed;
			var shift = IsShiftPressed;
			var list = GetTreeViewItems().ToList();
			// The anchor is dropped if its container is no longer among the generated ones.
			if (_lastSelected != null && list.Contains(_lastSelected) == false)
				_lastSelected = null;
			// Headers are compared with object ==, so this is reference equality.
			var oldItem = list.FirstOrDefault(x => x.Header == oldValue);
			var newItem = list.FirstOrDefault(x => x.Header == newValue);
			_actualSelected = newItem;
			// Example with list [A,B,C,D,E] and anchor B: a plain click on D leaves only D
			// flagged. A Shift-click on D flags indices 1..3 (B, C, D), and the anchor stays B.
			// With Shift but no anchor, no flags change and the clicked item becomes the anchor.
			if (ctrl == false && shift == false) {
				ClearSelection();
				if (newItem != null)
					SetIsItemSelected(newItem, true);
			}
			else if (ctrl == true && shift == false) {
				if (newItem != null) {
					SetIsItemSelected(newItem, !GetIsItemSelected(newItem));
				}
			}
			else if (shift == true && _lastSelected != null) {
				if (ctrl == false)
					ClearSelection();
				var startIndex = list.IndexOf(_lastSelected);
				var endIndex = list.IndexOf(newItem);
				if (startIndex >= 0 && endIndex >= 0) {
					var lowIndex = startIndex < endIndex ? startIndex : endIndex;
					var hiIndex = endIndex < startIndex ? startIndex : endIndex;
					for (var i = lowIndex; i <= hiIndex; i++)
						SetIsItemSelected(list[i], true);
					// reseting the last selected item
					newItem = _lastSelected;
				}
			}
			_lastSelected = newItem;
			OnSelectedItemsChanged();
		}

		private void ClearSelection() {
			foreach (var treeViewItem in GetTreeViewItems(this, true))
				SetIsItemSelected(treeViewItem, false);
		}

		public static TreeViewItem GetTreeViewItemAt(DependencyObject sender) {
			// Climbs visual parents until it reaches a TreeViewItem; returns null if there is
			// none.
			while (sender != null && (sender as TreeViewItem) == null)
				sender = VisualTreeHelper.GetParent(sender);
			return sender as TreeViewItem;
		}

		private IEnumerable<TreeViewItem> GetTreeViewItems() { return GetTreeViewItems(this, true); }

		private IEnumerable<TreeViewItem> GetTreeViewItems(ItemsControl parentItem, bool includeCollapsedItems) {
			for (var index = 0; index < parentItem.Items.Count; ++index) {
				TreeViewItem item;
				// An exception is printed and its index skipped; a null container (not generated)
				// skips that item and its whole subtree.
				try { item = parentItem.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem; }
				catch (Exception ex) { Console.WriteLine(ex.Message); continue; }
				if (item == null)
					continue;
				yield return item;

				// Every call in this class passes true, so children of collapsed items are still
				// visited.
				if (!includeCollapsedItems && !item.IsExpanded)
					continue;

				foreach (var subItem in GetTreeViewItems(item, includeCollapsedItems))
					yield return subItem;
			}
		}

		/// <summary>
		/// Depth-first search comparing DataContext by reference. It expands each container it
		/// enters and collapses again any it expanded that held no match. A match on the TreeView
		/// itself returns null because it is not a TreeViewItem.
		/// </summary>
		private TreeViewItem GetTreeViewItem(ItemsControl container, object item)
		{
			if (container != null) {
				if (container.DataContext == item)
					return container as TreeViewItem;

				// Expand the current container
				if (container is TreeViewItem && !((TreeViewItem)container).IsExpanded)
					container.SetValue(TreeViewItem.IsExpandedProperty, true);

				// Try to generate the ItemsPresenter and the ItemsPanel.
				// by calling ApplyTemplate.  Note that in the
				// virtualizing case even if the item is marked
				// expanded we still need to do this step in order to
				// regenerate the visuals because they may have been virtualized away.

				container.ApplyTemplate();
				ItemsPresenter itemsPresenter =
					(ItemsPresenter)container.Template.FindName("ItemsHost", container);
				if (itemsPresenter != null) {
					itemsPresenter.ApplyTemplate();
				}
				else {
					// The Tree template has not named the ItemsPresenter,
					// so walk the descendents and find the child.
					itemsPresenter = FindVisualChild<ItemsPresenter>(container);
					if (itemsPresenter == null) {
						container.UpdateLayout();

						itemsPresenter = FindVisualChild<ItemsPresenter>(container);
					}
				}

				Panel itemsHostPanel = (Panel)VisualTreeHelper.GetChild(itemsPresenter, 0);
				// Ensure that the generator for this panel has been created.
				UIElementCollection children = itemsHostPanel.Children;

				for (int i = 0,
					  count = container.Items.Count; i < count; i++) {
					TreeViewItem subContainer =
						(TreeViewItem)container.ItemContainerGenerator.ContainerFromIndex(i);

					// Bring the item into view so
					// that the container will be generated.
					bool tryAgain = subContainer != null && !subContainer.IsExpanded;
					// BringIntoView on the child encourages virtualizing panels to generate the
					// containers beneath it before the recursion searches them.
					if (subContainer != null) {
						subContainer.BringIntoView();

						TreeViewItem resultContainer =
							GetTreeViewItem(subContainer, item);

						if (resultContainer != null) {
							return resultContainer;
						}
						else if (tryAgain) {
							// Deallocate items that were generated during the search.
							subContainer.IsExpanded = false;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Preorder search that checks each child before that child's descendants and returns the
		/// first T found.
		/// </summary>
		private T FindVisualChild<T>(Visual visual) where T : Visual {
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++) {
				Visual child = (Visual)VisualTreeHelper.GetChild(visual, i);
				if (child != null) {
					T correctlyTyped = child as T;
					if (correctlyTyped != null) {
						return correctlyTyped;
					}

					T descendent = FindVisualChild<T>(child);
					if (descendent != null) {
						return descendent;
					}
				}
			}
			return null;
		}
	}
}
