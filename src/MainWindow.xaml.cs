/*
 * Code-behind for the main window of a WPF app whose data lives in App.Instance.DataModel. The
 * window is bound to that model, and its handlers pass list and tree drag-and-drop, keyboard
 * shortcuts, tab changes and item opening to the model, the label tree nodes or the shell. Closing
 * the window only hides it, and BringToFront brings it back. A hidden zero-size helper window is
 * kept alive, and when that helper gets a Closing event the whole app shuts down. Several handlers
 * call Service.OnUserActionOccurred to report user activity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Controls;

namespace Drarovia.Scatter
{
	public partial class MainWindow: Window
	{
		/// <summary>
		/// Invisible helper window created in the constructor; its Closing event is the only path
		/// in this class that calls App.Instance.Shutdown.
		/// </summary>
		Window installerCloseCanaryWindow;

		public MainWindow ()
		{
			// These overrides target FrameworkElement, so they change the default ClearType hint
			// and text formatting mode for every element in the app, not just this window.
			RenderOptions.ClearTypeHintProperty.OverrideMetadata (typeof(FrameworkElement),
				new FrameworkPropertyMetadata(){ DefaultValue = ClearTypeHint.Enabled });
			TextOptions.TextFormattingModeProperty.OverrideMetadata (typeof(FrameworkElement),
				new FrameworkPropertyMetadata(){ DefaultValue = TextFormattingMode.Display });
			this.InitializeComponent ();
			// Binds the XAML to the shared model, so the window's bindings and App.Instance read
			// and write the same DataModel.
			this.DataContext = DataModel;

			// Zero-size, borderless, never activated and left out of the taskbar, so the user
			// never sees or switches to it.
			installerCloseCanaryWindow = new Window () {
				ShowInTaskbar = false,
				ShowActivated = false,
				WindowStyle = WindowStyle.None,
				Width = 0, Height = 0,
			};
			// Show creates the native window and Hide makes it invisible again, so the window
			// exists and can receive a close request.
			installerCloseCanaryWindow.Show ();
			installerCloseCanaryWindow.Hide ();
			installerCloseCanaryWindow.Closing += new CancelEventHandler (InstallerCloseCanaryWindowClosing);
		}

		/// <summary>
		/// Turns a close request on the helper window into an app shutdown, which the main window's
		/// own Closing handler never does.
		/// </summary>
		void InstallerCloseCanaryWindowClosing (object sender, CancelEventArgs e)
		{
			App.Instance.Shutdown ();
		}

		/// <summary>
		/// Reads App.Instance on every access, so there is no cached copy that could differ from
		/// the app's model.
		/// </summary>
		static DataModel DataModel {
			get { return App.Instance.DataModel; }
		}

		/// <summary>
		/// Restores the window from hidden or minimized, activates it and reports a user action.
		/// </summary>
		public void BringToFront()
		{
			Visibility = Visibility.Visible;
			if (WindowState == WindowState.Minimized)
			{
				WindowState = WindowState.Normal;
			}
			Activate ();
			// In some cases MainWindow gets hidden behind other windows when user switches to other application and back to Scatter.
			// Using Topmost is (allegedly) the only way to keep MainWindow topmost for WPF applications.
			Topmost = true;
			Topmost = false;
			Focus ();
			App.Instance.Service.OnUserActionOccurred ();
		}

		/// <summary>
		/// Any change to Normal or Maximized counts as user activity; minimizing does not.
		/// </summary>
		void MainWindow_StateChanged (object sender, EventArgs e)
		{
			if (WindowState != WindowState.Minimized)
			{
				App.Instance.Service.OnUserActionOccurred ();
			}
		}

		void MainWindow_Closing (object sender, CancelEventArgs e)
		{
			// Cancelling the close keeps the window object alive, so BringToFront can show it
			// again later.
			e.Cancel = true;
			Visibility = Visibility.Hidden;
		}

		void MainWindow_Loaded (object sender, RoutedEventArgs e)
		{
			// Done here, not in the constructor, because PresentationSource.FromVisual needs a
			// window that is already shown.
			SetGeometry ();
			WindowHelper.ExtendTransparency (this, TopBar.ActualHeight + 3, 0); // 3 is the hard coded height of the TreeView splitter
			if (!App.Instance.Service.IsConnected)
			{
				// Force show sign in dialog as soon as the window is loaded.
				// This can't be done directly at construct as it brings a focus problem (do you know why?).
				SignInDialog.Show ();
			}
		}

		void SetGeometry ()
		{
			var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
			// The Forms working area is in device pixels, so it is converted to WPF units first;
			// at 144 DPI a 1920x1040 corner becomes 1280x693.
			var trans = PresentationSource.FromVisual (this).CompositionTarget.TransformFromDevice;
			var corner = trans.Transform (new System.Windows.Point (workingArea.Right, workingArea.Bottom));
			// Places the window on the right three fifths of the area at full height; with an
			// identity transform and a corner of 1920x1040 this gives Left 768, Width 1152 and
			// Height 1040.
			Left = corner.X * 2 / 5;
			Top = 0;
			Height = corner.Y;
			Width = corner.X * 3 / 5;
		}

		void ListView_DragStart (object sender, RoutedEventArgs e)
		{
			var list = sender as ListView;
			// The press may start on any child element, so the code walks up to the ListViewItem
			// that holds it.
			var selectedViewItem = ((DependencyObject)e.OriginalSource).FindAncestor<ListViewItem> ();
			if (selectedViewItem != null)
			{
				var selectedDataItem = (DataItem)list.ItemContainerGenerator.ItemFromContainer (selectedViewItem);
				// If the grabbed item is not selected, no drag starts, and the current
				// multi-selection is never replaced by the clicked item.
				if (list.SelectedItems.Contains (selectedDataItem))
				{
					// Only drag if selected items contains the mouse dragging item. Make sure selection is not changed.
					var data = DataModel.CreateSelectedItemsClipboardData ();
					try
					{
						DragDrop.DoDragDrop (selectedViewItem, data, DragDropEffects.Copy);
					}
					catch (Exception ex)
					{
						// A failed drag is logged and not rethrown, so it cannot take down the UI
						// thread.
						Logger.LogException (ex);
					}
				}
			}
		}

		protected void TreeView_DragStart (object sender, RoutedEventArgs e)
		{
			var selectedViewItem = ((DependencyObject)e.OriginalSource).FindAncestor<System.Windows.Controls.TreeViewItem> ();
			if (selectedViewItem != null)
			{
				var selectedNode = selectedViewItem.Header as LabelTreeNode;
				if (selectedNode != null)
				{
					// A null result means this node cannot be dragged, and then no drag starts.
					var data = selectedNode.CreateClipboardData ();
					if (data != null)
					{
						try
						{
							DragDrop.DoDragDrop (selectedViewItem, data, DragDropEffects.Move);
						}
						catch (Exception ex)
						{
							Logger.LogException (ex);
						}
					}
				}
			}
		}

		public void TreeView_Drag (object sender, DragEventArgs e)
		{
			// Starts at None, so a drop over empty space or over a non-label header is refused.
			e.Effects = System.Windows.DragDropEffects.None;
			var targetViewItem = ((DependencyObject)e.OriginalSource).FindAncestor<System.Windows.Controls.TreeViewItem> ();
			if (targetViewItem != null)
			{
				var targetNode = targetViewItem.Header as LabelTreeNode;
				if (targetNode != null)
				{
					// Data the node can paste is checked before a label move, so if both apply the
					// effect is Copy.
					if (targetNode.CanPasteData (e.Data))
					{
						e.Effects = System.Windows.DragDropEffects.Copy;
					}
					else if (targetNode.CanPasteLabel (e.Data))
					{
						e.Effects = System.Windows.DragDropEffects.Move;
					}
				}
			}
			// Marked handled in every case, so outer handlers cannot change the effect chosen
			// here.
			e.Handled = true;
		}

		public void TreeView_Drop (object sender, DragEventArgs e)
		{
			var targetViewItem = ((DependencyObject)e.OriginalSource).FindAncestor<System.Windows.Controls.TreeViewItem> ();
			if (targetViewItem != null)
			{
				var targetNode = targetViewItem.Header as LabelTreeNode;
				if (targetNode != null)
				{
					// Whether the data came from the list or from another tree node, the target
					// node's PasteData handles it.
					targetNode.PasteData (e.Data);
				}
			}
			e.Handled = true;
		}

		public void ListView_Drag (object sender, DragEventArgs e)
		{
			if (DataModel.CanPasteData (e.Data))
			{
				e.Effects = System.Windows.DragDropEffects.Copy;
			}
			else
			{
				e.Effects = System.Windows.DragDropEffects.None;
			}
			e.Handled = true;
		}

		public void ListView_Drop (object sender, DragEventArgs e)
		{
			// Dropping on the list pastes into the label that is currently selected in the model.
			DataModel.PasteData (DataModel.CurrentLabel, e.Data);
			e.Handled = true;
		}

		protected void Item_OnDoubleClick (object sender, MouseButtonEventArgs e)
		{
			// Content may not be a DataItem; then there is nothing to open.
			var item = ((ListViewItem)sender).Content as DataItem;
			if (item != null)
				OpenItem (item);
		}

		protected void Url_OnClick (object sender, RoutedEventArgs e)
		{
			var url = sender as Hyperlink;
			if (url != null)
			{
				var uri = url.NavigateUri;
				OpenUri (uri);
			}
		}

		protected void Email_OnClick (object sender, RoutedEventArgs e)
		{
			var url = sender as Hyperlink;
			if (url != null)
			{
				var uri = url.NavigateUri;
				OpenUri (uri);
			}
		}

		void OpenUri (Uri uri)
		{
			try
			{
				// AbsoluteUri hands both web and mailto links to the shell's default handler.
				Process.Start (uri.AbsoluteUri);
			}
			catch (Win32Exception ex)
			{
				// Only a Win32Exception with this exact ErrorCode shows a message; any other
				// Win32Exception is swallowed and nothing is shown.
				if (ex.ErrorCode == -2147467259)
				{
					MessageBox.Show (ex.Message);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show (ex.Message);
			}
		}

		void ArchiveButton_Click (object sender, RoutedEventArgs e)
		{
			DataModel.ArchiveItemsCommand.Execute (DataModel);
		}

		void RemoveButton_Click (object sender, RoutedEventArgs e)
		{
			DataModel.RemoveItemsCommand.Execute (DataModel);
		}

		void OpenItem (DataItem item)
		{
			// A pending item has no local content yet, so the user is asked before the model
			// starts a forced download.
			if (item.IsPending)
			{
				if (MessageBox.Show ("File has not yet been downloaded. Try to download from a connected device now?", "Download", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					DataModel.ForceDownload (item);
				}
			}
			else
			if (item.IsText)
			{
				// Looks up programs for the content file by executable name; WordPad is started
				// with the content file path as its argument.
				IDictionary<string, string> recommended = FileTypeApplications.GetRecommendedPrograms (item.ContentFilePath);
				if (recommended.ContainsKey ("wordpad.exe"))
				{
					// Open the contents in WordPad.
					try
					{
						Process.Start (recommended ["wordpad.exe"], item.ContentFilePath);
					}
					catch (Exception ex)
					{
						MessageBox.Show (ex.Message);
					}
				}
				else
				{
					// Fallback on default file type handler, in case the user has no WordPad installed.
					try
					{
						// This fallback and the non-text branch open item.Target, not
						// ContentFilePath.
						Process.Start (item.Target);
					}
					catch (Exception ex)
					{
						MessageBox.Show (ex.Message);
					}
				}
			}
			else
			{
				try
				{
					// Use default file type handler.
					Process.Start (item.Target);
				}
				catch (Exception ex)
				{
					MessageBox.Show (ex.Message);
				}
			}
		}

		void ClearSearchButton_Click (object sender, RoutedEventArgs e)
		{
			DataModel.SearchPattern = "";
		}

		void FocusSearchBox ()
		{
			SearchBox.Focus ();
			SearchBox.SelectAll ();
		}

		void FocusListView ()
		{
			ListView.Focus ();
			// SelectedIndex is -1 when nothing is selected; index 0 picks the first row so arrow
			// keys have a starting point.
			if (ListView.SelectedIndex < 0)
			{
				// Make sure something is selected if nothing is already.
				ListView.SelectedIndex = 0;
			}
		}

		void FocusTreeView ()
		{
			TreeView.Focus ();
			if (TreeView.SelectedItem == null)
			{
				// Make sure something is selected if nothing is already.
				DataModel.VisibleLabels[0].IsSelected = true;
			}
		}

		void TextBox_KeyDown (object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				DataModel.SearchPattern = "";
				e.Handled = true;
			}
		}

		void ListView_KeyDown (object sender, KeyEventArgs e)
		{
			// Backspace deletes items here just as Delete does, through the model's remove
			// command.
			if (e.Key == Key.Delete || e.Key == Key.Back)
			{
				DataModel.RemoveItemsCommand.Execute (DataModel);
				e.Handled = true;
			}
			else
			if (e.Key == Key.Escape)
			{
				DataModel.SearchPattern = "";
				e.Handled = true;
			}
			else
			if (e.Key == Key.Return)
			{
				var item = ListView.SelectedItem as DataItem;
				if (item != null)
				{
					OpenItem (item);
				}
				// Return is consumed even when no item is selected.
				e.Handled = true;
			}
			else
			if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
			{
				FocusSearchBox ();
				e.Handled = true;
			}
			else
			if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
			{
				DataModel.ArchiveItemsCommand.Execute (DataModel);
				e.Handled = true;
			}
			else
			if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
			{
				DataModel.CopyItemsCommand.Execute (DataModel);
				e.Handled = true;
			}
			else
			if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
			{
				DataModel.PasteItemsCommand.Execute (DataModel);
				e.Handled = true;
			}
			else
			if (e.Key == Key.Left)
			{
				FocusTreeView ();
				e.Handled = true;
			}
			else
			if (e.Key == Key.F2)
			{
				DataModel.RenameItemsCommand.Execute (DataModel);
				e.Handled = true;
			}
		}

		void TreeView_KeyDown (object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				DataModel.SearchPattern = "";
				e.Handled = true;
				return;
			}

			if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
			{
				FocusSearchBox ();
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Delete || e.Key == Key.Back)
			{
				var node = TreeView.SelectedItem as LabelTreeNode;
				// While a node is being renamed, these keys do nothing to the node but are still
				// marked handled.
				if (node != null && !node.IsRenaming)
				{
					node.DeleteCommand.Execute (node);
				}
				e.Handled = true;
				return;
			}

			if (e.Key == Key.F2)
			{
				var node = TreeView.SelectedItem as LabelTreeNode;
				if (node != null && !node.IsRenaming)
				{
					node.RenameCommand.Execute (node);
				}
				e.Handled = true;
				return;
			}

			if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
			{
				var node = TreeView.SelectedItem as LabelTreeNode;
				if (node != null && !node.IsRenaming)
				{
					node.PasteCommand.Execute (node);
				}
				e.Handled = true;
				return;
			}
		}

		void TextBox_PreviewKeyDown (object sender, KeyEventArgs e)
		{
			// Handled in the preview phase so the Down key is caught before the search box acts on
			// it.
			if (e.Key == Key.Down)
			{
				FocusListView ();
				e.Handled = true;
			}
		}

		void TreeView_PreviewKeyDown (object sender, KeyEventArgs e)
		{
			// Preview is used because TreeView itself handles Right to expand a node.
			if (e.Key == Key.Right)
			{
				var node = TreeView.SelectedItem as LabelTreeNode;
				if (node != null && !node.IsRenaming)
				{
					// A collapsed node with children is left for the TreeView to expand; a leaf or
					// an already expanded node moves focus to the list.
					if (node.Children.Count == 0 || node.IsExpanded)
					{
						FocusListView ();
						e.Handled = true;
					}
				}
			}
		}

		void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var control = sender as TabControl;
			var selectedIndex = control.SelectedIndex;

			// The search, clear, delete and archive controls are visible only on the first tab and
			// collapsed on every other tab.
			SearchBox.Visibility = selectedIndex == 0? Visibility.Visible: Visibility.Collapsed;
			ClearSearchButton.Visibility = selectedIndex == 0? Visibility.Visible: Visibility.Collapsed;
			DeleteButton.Visibility = selectedIndex == 0? Visibility.Visible: Visibility.Collapsed;
			ArchiveButton.Visibility = selectedIndex == 0? Visibility.Visible: Visibility.Collapsed;

			if (selectedIndex == 1)
			{
				// User is likely to be reading ToS/~Privacy.
				App.Instance.Service.OnUserActionOccurred ();
			}
		}
	}
}
