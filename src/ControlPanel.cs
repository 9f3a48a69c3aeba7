/*
 * Settings panel that binds to itself and mirrors Configuration into its combo boxes, checkboxes
 * and folder box. Each user change is written back to Configuration and saved only when the value
 * differs. Age and folder changes also make the data service reconfigure, after the save. Property
 * changes from the service and the data model are relayed as change notifications for the panel's
 * derived texts, so the bound labels refresh.
 */
namespace Drarovia.Scatter
{
   using System.Collections.ObjectModel;
   using System.Linq;
   using System.ComponentModel;
   using System.Runtime.CompilerServices;
   using System.Windows.Controls;
   using System.Windows;
   using System.Collections.Generic;

   public partial class ControlPanel : UserControl, INotifyPropertyChanged
   {
      /// <summary>
      /// Clipboard capture limits in bytes, from 10,000 to 10,000,000,000. They are long because
      /// the last one exceeds int. The combo box index maps straight into this list, because the
      /// descriptions are built from it in the same order.
      /// </summary>
      private List<long> maxClipboardCaptureSizes = new List<long>
      {
            10000,
            100000,
            1000000,
            10000000,
            100000000,
            1000000000,
            10000000000
      };

      /// <summary>
      /// Retention choices in seconds: one hour, one day, one week, 31 days and 93 days
      /// (60*60*24*31*3 = 8,035,200). The trash and inbox boxes share this list, so their indexes
      /// refer to the same entries.
      /// </summary>
      private List<long> maxAges = new List<long>
      {
            60*60,
            60*60*24,
            60*60*24*7,
            60*60*24*31,
            60*60*24*31*3
         };

      public ControlPanel()
      {
         InitializeComponent();

         // Makes the XAML bindings resolve against this control's own properties, such as
         // UsageLabelText and ConnectedDevices.
         DataContext = this;

         App.Instance.Service.PropertyChanged += DataModelService_PropertyChanged;
         App.Instance.Service.DataModel.PropertyChanged += DataModel_PropertyChanged;

         // IndexOf gives -1 when the stored value is not in the list, which leaves no selection.
         // If this assignment raises SelectionChanged, the handler sees an equal value and does
         // not save.
         MaxClipboardCaptureSizeBox.SelectedIndex = this.maxClipboardCaptureSizes.IndexOf(Configuration.MaxClipboardCaptureSize);
         CaptureClipboardCheckbox.IsChecked = Configuration.CaptureClipboard;
         ShowNotificationCheckbox.IsChecked = Configuration.ShowConnectNotifications;
         MaxTrashAgeBox.SelectedIndex = maxAges.IndexOf(Configuration.MaxTrashAge);
         MaxInboxAgeBox.SelectedIndex = maxAges.IndexOf(Configuration.MaxInboxAge);
         DataFolderBox.Text = Configuration.DataDirectoryPath;
      }

      private void DataModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         // UsageLabelText is derived from OverallSize, so it must be re-announced when OverallSize
         // changes.
         if ("OverallSize".Equals(e.PropertyName))
         {
            OnPropertyChanged("UsageLabelText");
         }
      }

      private void DataModelService_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         // Both connection texts depend on IsConnected, so both are re-announced.
         if ("IsConnected".Equals(e.PropertyName))
         {
            OnPropertyChanged("ConnectStateText");
            OnPropertyChanged("ConnectButtonText");
         }
      }

      public event PropertyChangedEventHandler PropertyChanged;

      protected virtual void OnPropertyChanged(string propertyName)
      {
         // Copying the delegate to a local first keeps a handler that unsubscribes between the
         // null check and the call from causing a null invocation.
         var handler = this.PropertyChanged;
         if (handler != null)
            handler(this, new PropertyChangedEventArgs(propertyName));
      }

      private static Configuration Configuration
      {
         get { return App.Instance.Configuration; }
      }
      public string UsageLabelText
      {
         get
         {
            return StringUtil.GetFileSizeString(App.Instance.DataModel.OverallSize) + " used";
         }                    
      }

      public string ConnectStateText
      {
         get
         {
            if(!App.Instance.Service.IsConnected)
            {
               return "Not signed in";
            }

            return App.Instance.Configuration.Email;
         }
      }

      public string ConnectButtonText
      {
         get
         {
            if(!App.Instance.Service.IsConnected)
            {
               return "Sign in";
            }

            return "Sign out";
         }
      }

      public ObservableCollection<Connection> ConnectedDevices
      {
         get
         {
            return App.Instance.Service.ConnectedDevices;
         }
      }

      public IEnumerable<string> MaxAgeDescriptions
      {
         get
         {
            // One description per entry, in list order, so the box's SelectedIndex indexes maxAges
            // directly; for example, index 2 is 604,800 seconds.
            return this.maxAges.Select(age => string.Format("Keep for {0}", StringUtil.GetAgeString(age)));
         }
      }

      public IEnumerable<string> MaxClipboardCaptureSizeDescriptions
      {
         get
         {
            return this.maxClipboardCaptureSizes.Select(size => string.Format("Up to {0}", StringUtil.GetFileSizeString(size)));
         }
      }

      private void EmptyTrashButton_Click(object sender, RoutedEventArgs e)
      {
         var buttons = MessageBoxButton.YesNo;
         var image = MessageBoxImage.Question;
         
         const string text = "Do you want to permanently delete the content of Trash on this device?";
         const string title = "Empty Trash";

         // Only a Yes answer empties the trash; No or closing the box leaves the trash untouched.
         if (MessageBoxResult.Yes == MessageBox.Show(text, title, buttons, image))
         {
            App.Instance.DataModel.EmptyTrash();
         }
      }

      private void ConnectButton_Click(object sender, RoutedEventArgs e)
      {
         App.Instance.Service.StartSignInOrOut();
      }

      private void MaxClipboardCaptureSizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         // A negative index means no selection, for example when the stored value matched no
         // entry.
         if(MaxClipboardCaptureSizeBox.SelectedIndex >=0 )
         {
            var newVal = this.maxClipboardCaptureSizes[MaxClipboardCaptureSizeBox.SelectedIndex];
            // Saves only on a real change, so selecting the current value does not write the
            // configuration.
            if(newVal != Configuration.MaxClipboardCaptureSize)
            {
               Configuration.MaxClipboardCaptureSize = newVal;
               Configuration.Save();
            }
         }
      }       

      private void MaxTrashAgeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         if (MaxTrashAgeBox.SelectedIndex >= 0)
         {
            var newVal = maxAges[MaxTrashAgeBox.SelectedIndex];
            if (newVal != Configuration.MaxTrashAge)
            {
               // The value is saved before ReConfigureDataLayer is called, so Configuration
               // already holds the new age when the service is asked to reconfigure.
               Configuration.MaxTrashAge = newVal;
               Configuration.Save();

               App.Instance.Service.ReConfigureDataLayer();
            }
         }
      }

      private void MaxInboxAgeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
         if (MaxInboxAgeBox.SelectedIndex >= 0)
         {
            var newVal = maxAges[MaxInboxAgeBox.SelectedIndex];
            if (newVal != Configuration.MaxInboxAge)
            {
               Configuration.MaxInboxAge = newVal;
               Configuration.Save();

               App.Instance.Service.ReConfigureDataLayer();
            }
         }
      }

      public void ShowNotificationCheckBox_Unchecked(object sender, RoutedEventArgs e)
      {
         // Checked and Unchecked each write only when the stored flag differs, which avoids a save
         // when the checkbox is set programmatically to the value it already has.
         if (Configuration.ShowConnectNotifications)
         {
            Configuration.ShowConnectNotifications = false;
            Configuration.Save();
         }
      }

      public void ShowNotificationCheckBox_Checked(object sender, RoutedEventArgs e)
      {
         if (!Configuration.ShowConnectNotifications)
         {
            Configuration.ShowConnectNotifications = true;
            Configuration.Save();
         }
      }

      private void CaptureClipboardCheckBox_Checked(object sender, RoutedEventArgs e)
      {
         if (!Configuration.CaptureClipboard)
         {
            Configuration.CaptureClipboard = true;
            Configuration.Save();
         }
      }

      private void CaptureClipboardCheckBox_Unchecked(object sender, RoutedEventArgs e)
      {
         if (Configuration.CaptureClipboard)
         {
            Configuration.CaptureClipboard = false;
            Configuration.Save();
         }
      }        

      private void Button_Click(object sender, RoutedEventArgs e)
      {
         var dialog = new System.Windows.Forms.FolderBrowserDialog();
         dialog.Description = "Choose the folder where to store your Scatter content.";

         var result = dialog.ShowDialog();
         // Only the OK result applies the folder; cancelling keeps the current data folder.
         if (result == System.Windows.Forms.DialogResult.OK)
         {
            var path = dialog.SelectedPath;           
            TrySetDataDir(path);
         }
      }

      /// <summary>
      /// A path that does not exist is ignored without feedback. An existing folder that has other
      /// content, is not named as the data folder and has no metadata files gets the data folder
      /// name appended. For example, "D:\Docs" holding documents becomes "D:\Docs" combined with
      /// DataDirectoryName. That subfolder is not created here.
      /// </summary>
      private void TrySetDataDir(string path)
      {
         if (System.IO.Directory.Exists(path))
         {
            if (!IsEmptyOrDataDir(path))
            {
               path = System.IO.Path.Combine(path, PathConfig.DataDirectoryName);
            }

            DataFolderBox.Text = path;
            Configuration.DataDirectoryPath = path;
            Configuration.Save();

            // Both reconfigure calls come after the new path is saved: first the network layer,
            // then the data directories.
            App.Instance.Service.ReConfigureNetLayer();
            App.Instance.Service.ReConfigureDataDirectories();
         }
      }

      private static bool IsEmptyOrDataDir(string path)
      {
         // A folder qualifies if it is empty, is named as the data directory, or has a top-level
         // file matching MetadataPattern. Any() stops each enumeration at the first entry it
         // finds.
         return !System.IO.Directory.EnumerateFileSystemEntries(path).Any()
            || PathConfig.DataDirectoryName.Equals(System.IO.Path.GetFileName(path))
            || System.IO.Directory.EnumerateFiles(path, PathConfig.MetadataPattern).Any();
      }

   }
}
