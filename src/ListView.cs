/*
 * Extends the WPF list view so it raises a bubbling DragStart routed event after the left button
 * is pressed and the pointer moves past the system drag distance. It also keeps each item's
 * IsSelected flag in step with SelectedItems when the list virtualizes and allows more than one
 * selection. The press handler stores a start point, and the move handler compares against it and
 * then clears it, so one press raises at most one DragStart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Drarovia.Scatter
{
	public class ListView : System.Windows.Controls.ListView
	{
		/// <summary>
		/// Window-relative position of the last left press; default(Point) means no drag is
		/// pending.
		/// </summary>
		private Point startPoint;
		/// <summary>
		/// Items the previous sync marked as selected, kept so that items dropping out of
		/// SelectedItems can be deselected.
		/// </summary>
		private readonly List<ISelectableListViewItemBase> selectedItems = new List<ISelectableListViewItemBase>();

		public ListView()
		{
			PreviewMouseLeftButtonDown += ListView_PreviewMouseLeftButtonDown;
			PreviewMouseMove += ListView_PreviewMouseMove;
		}

		public static RoutedEvent DragStartEvent = EventManager.RegisterRoutedEvent("DragStart", RoutingStrategy.Bubble,
			typeof (RoutedEventHandler), typeof (ListView));

		public event RoutedEventHandler DragStart
		{
			add { AddHandler(DragStartEvent, value); }
			remove { RemoveHandler(DragStartEvent, value); }
		}

		protected override DependencyObject GetContainerForItemOverride()
		{
			// Every generated row container is a MultiDragListViewItem.
			return new MultiDragListViewItem();
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);

			var virtualized = VirtualizingStackPanel.GetIsVirtualizing(this);
			var multiSelectionMode = SelectionMode != SelectionMode.Single;

			// Fix WPFs messed up multiselection.
			if (virtualized && multiSelectionMode)
			{
				// Lazy cast that throws if a selected item does not implement
				// ISelectableListViewItemBase; it is enumerated twice, once by Except and once by
				// AddRange.
				var selected = SelectedItems.Cast<ISelectableListViewItemBase>();

				// Except runs before Clear, so only items that were selected last time and are not
				// selected now get IsSelected cleared.
				foreach (var item in selectedItems.Except(selected))
				{
					item.IsSelected = false;
				}

				selectedItems.Clear();
				selectedItems.AddRange(selected);

				foreach (var item in selectedItems)
				{
					item.IsSelected = true;
				}
			}
		}

		private void ListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			startPoint = e.GetPosition(null);
		}

		private void ListView_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (startPoint != default(Point))
			{
				Point mousePos = e.GetPosition(null);

				Vector diff = startPoint - mousePos;

				if (e.LeftButton == MouseButtonState.Pressed)
				{
					// Either axis alone is enough: a start of (10,10) and a mouse at (16,11) give
					// a diff of (-6,-1), so only the X test can pass.
					if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
					    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
					{
						var dragStartEventArgs = new RoutedEventArgs(DragStartEvent);
						dragStartEventArgs.Source = e.OriginalSource;
						RaiseEvent(dragStartEventArgs);
						// Resetting here keeps further moves during the same press from raising a
						// second event.
						startPoint = default(Point);
					}
				}
			}
		}
	}
}
