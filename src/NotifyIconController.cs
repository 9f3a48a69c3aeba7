/*
 * Puts a tray icon in the Windows Forms notification area with a menu to open the main window,
 * sign in or out, or quit. Install must run before ShowTooltip or Uninstall, because it creates
 * the NotifyIcon those methods use. The sign-in menu label is updated each time the menu opens, so
 * it matches the current connection state.
 */
using System;
using System.Drawing;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Drarovia.Scatter
{
	public class NotifyIconController
	{
		private Forms.NotifyIcon notifyIcon;
		/// <summary>
		/// Kept as a field so contextMenu_Popup can change its text later.
		/// </summary>
		private Forms.MenuItem connectDisconnectItem;

		public void Install ()
		{
			Forms.Application.EnableVisualStyles ();

			notifyIcon = new Forms.NotifyIcon ();
			notifyIcon.Click += new System.EventHandler(notifyIcon_Click);
			notifyIcon.DoubleClick += new System.EventHandler(notifyIcon_DoubleClick);

			using (var stream = Application.GetResourceStream(new Uri("resources/scatter.ico", UriKind.Relative)).Stream)
			{
				// The icon is made from a Bitmap decoded from the app resource and then converted
				// to an icon handle.
				notifyIcon.Icon = Icon.FromHandle (new Bitmap (stream).GetHicon ());
			}

			var contextMenu = new Forms.ContextMenu ();

			var showItem = contextMenu.MenuItems.Add ("&Open");
			showItem.Click += new System.EventHandler(showItem_Click);

			connectDisconnectItem = contextMenu.MenuItems.Add ("Sign in/out");
			connectDisconnectItem.Click += new System.EventHandler(connectDisconnectItem_Click);

			var exitItem = contextMenu.MenuItems.Add ("&Quit");
			exitItem.Click += new System.EventHandler(exitItem_Click);

			contextMenu.Popup += new System.EventHandler(contextMenu_Popup);

			notifyIcon.ContextMenu = contextMenu;
			notifyIcon.Visible = true;
		}

		private void contextMenu_Popup (object sender, EventArgs e)
		{
			// The ampersand marks the access-key letter in the menu text.
			connectDisconnectItem.Text = App.Instance.Service.IsConnected? "Sign &out": "Sign &in...";
		}

		private void connectDisconnectItem_Click(object sender, EventArgs e)
		{
			App.Instance.Service.StartSignInOrOut ();
		}

		private void showItem_Click(object sender, EventArgs e)
		{
			App.Instance.ShowMainWindow ();
		}

		private void exitItem_Click(object sender, EventArgs e)
		{
			// Quitting from the tray asks for confirmation first, unlike the helper window's close
			// handler.
			if (MessageBox.Show ("Really quit Scatter?", "Quit", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				App.Instance.Shutdown ();
			}
		}

		public void Uninstall ()
		{
			notifyIcon.Dispose ();
		}

		public void ShowTooltip(string tipTitle, string tipText, int timeout)
		{
			notifyIcon.ShowBalloonTip (timeout, tipTitle, tipText, Forms.ToolTipIcon.Info);
		}

		private void notifyIcon_DoubleClick(object sender, System.EventArgs e)
		{
			App.Instance.ShowMainWindow ();
		}

		/// <summary>
		/// A single click is left empty, so only a double click opens the window.
		/// </summary>
		private void notifyIcon_Click (object sender, EventArgs e)
		{
		}
	}
}
