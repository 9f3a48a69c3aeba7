using System.Windows.Controls;
using System.Windows.Input;

namespace Drarovia.Scatter
{
	/// <summary>
	/// A press on a row that is already selected leaves the selection as it is until the button
	/// is released, so moving the mouse in between drags the whole selection.
	/// </summary>
	public class MultiDragListViewItem : ListViewItem
	{
		private bool selectOnRelease;

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			if (IsSelected && e.ClickCount == 1 && Keyboard.Modifiers == ModifierKeys.None)
			{
				selectOnRelease = true;
				Focus();
				e.Handled = true;
				return;
			}
			base.OnMouseLeftButtonDown(e);
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			if (selectOnRelease)
			{
				// No drag happened: a click on a selected row selects that row alone.
				selectOnRelease = false;
				base.OnMouseLeftButtonDown(e);
			}
			base.OnMouseLeftButtonUp(e);
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			selectOnRelease = false;
			base.OnMouseLeave(e);
		}
	}
}
