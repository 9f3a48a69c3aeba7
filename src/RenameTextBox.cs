/*
 * Text box that takes focus and selects all its text once shown, and pushes its text to the bound
 * source on Return. On Escape or when it loses focus, it first replaces the text with the Null
 * marker and then pushes it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace Drarovia.Scatter
{
	public class RenameTextBox : TextBox
	{
		public const string Null = "<null>";

		public RenameTextBox()
		{
			KeyDown += OnKeyDown;
			LostFocus += OnLostFocus;
			IsVisibleChanged += OnIsVisibleChanged;
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				var box = (TextBox) sender;
				// Escape and lost focus both write the marker, so Return is the only key path that
				// hands the typed text to the source.
				box.Text = Null;
				box.GetBindingExpression(TextProperty).UpdateSource();
				e.Handled = true;
			}
			else if (e.Key == Key.Return)
			{
				var box = (TextBox) sender;
				box.GetBindingExpression(TextProperty).UpdateSource();
				e.Handled = true;
			}
		}

		private void OnLostFocus(object sender, System.Windows.RoutedEventArgs e)
		{
			var box = (TextBox) sender;
			box.Text = Null;
			box.GetBindingExpression(TextProperty).UpdateSource();
		}

		private void OnIsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			var box = (TextBox) sender;
				
			if (box.IsVisible)
			{
				// Focus is deferred through the dispatcher, and IsVisible is checked again because
				// the box may be hidden before the callback runs.
				box.Dispatcher.BeginInvoke((Action)(() =>
				                                    	{
				                                    		if (box.IsVisible)
				                                    		{
																box.Focus();
																box.SelectAll();
				                                    		}
				                                    	}
					));
			}
		}
	}
}
