/*
 * Serves as the view model for the item list, label tree and window title. Every native data
 * operation is queued onto a single background thread and runs there one at a time in arrival
 * order. Each _BG helper runs on that thread, reads results from ScatterDataNative and posts them
 * back through App.Instance.BeginInvoke, so the bound collections and properties change only on
 * the UI thread. isLoadingItems is set on the UI thread before a list refresh is queued and
 * cleared when the refreshed list is applied. While it is set, paste, archive and remove do
 * nothing.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Input;
using System.IO;

namespace Drarovia.Scatter
{
	public class DataModel : INotifyPropertyChanged
	{
		public const string DataLabelClipboardData = "ScatterLabel";
		public const string DataItemsClipboardData = "ScatterItems";

		/// <summary>
		/// Runs RunThread, which drains dataLayerActions. It is a background thread, so it does not
		/// keep the process alive on exit.
		/// </summary>
		private Thread dataLayerThread;
		private BlockingCollection<Action> dataLayerActions;

		/// <summary>
		/// These collections are changed only from UI-thread callbacks posted by the _BG helpers
		/// and by RemoveVisibleItems.
		/// </summary>
		private ObservableRangeCollection<DataItem> visibleItems = new ObservableRangeCollection<DataItem>();
		private ObservableRangeCollection<LabelTreeNode> visibleLabels = new ObservableRangeCollection<LabelTreeNode>();

		private string visibleTitle;
		private ImageSource visibleTitleIcon;

		private DataLabel currentLabel;
		private string currentSearchPattern;

		private bool isRemoveEnabled;
		private bool isMoveToArchiveEnabled;
		private bool isRenameEnabled;
		private bool isRedateEnabled;
		private bool isCopyEnabled;

		private bool isLoadingItems;
		private bool isSyncingPendingFiles;
		private long overallSize;

		public event EventHandler CommandStateChanged;

		private readonly ICommand archiveItemsCommand;
		private readonly ICommand removeItemsCommand;
		private readonly ICommand renameItemsCommand;
		private readonly ICommand redateItemsCommand;
		private readonly ICommand copyItemsCommand;
		private readonly ICommand pasteItemsCommand;
		private readonly ICommand newGroupCommand;

		/// <summary>
		/// UpdateTitle and UpdateCommandStates run before the commands exist. No command has
		/// subscribed to CommandStateChanged yet, so this first notification reaches no command.
		/// Each command subscribes when it is created below.
		/// </summary>
		public DataModel()
		{
			this.currentLabel = DataLabel.FOLDER_INBOX;
			this.currentSearchPattern = "";
			this.UpdateTitle();
			this.UpdateCommandStates();

			this.dataLayerActions = new BlockingCollection<Action>();
			this.dataLayerThread = new Thread(RunThread);
			this.dataLayerThread.Name = "Datalayer Dispatcher";
			this.dataLayerThread.IsBackground = true;
			this.dataLayerThread.Start();

			this.archiveItemsCommand = new ArchiveItemsCommand(this);
			this.removeItemsCommand = new RemoveItemsCommand(this);
			this.renameItemsCommand = new RenameItemsCommand(this);
			this.redateItemsCommand = new RedateItemsCommand(this);
			this.copyItemsCommand = new CopyItemsCommand(this);
			this.pasteItemsCommand = new PasteItemsCommand(this);
			this.newGroupCommand = new NewGroupCommand(this);
		}

		public void CreateNewGroup()
		{
			LabelTreeNode.CreateNewGroup(this, visibleLabels);
		}

		public ICommand NewGroupCommand
		{
			get { return newGroupCommand; }
		}

		public ICommand RenameItemsCommand
		{
			get { return renameItemsCommand; }
		}

		public ICommand RedateItemsCommand
		{
			get { return redateItemsCommand; }
		}

		public ICommand CopyItemsCommand
		{
			get { return copyItemsCommand; }
		}

		public ICommand PasteItemsCommand
		{
			get { return pasteItemsCommand; }
		}

		public ICommand ArchiveItemsCommand
		{
			get { return archiveItemsCommand; }
		}

		/// <summary>
		/// The query is lazy and is evaluated again on every enumeration. Callers copy it into a
		/// List before changing visibleItems, so removing items does not alter the list they are
		/// working through.
		/// </summary>
		public IEnumerable<DataItem> SelectedItems
		{
			get { return visibleItems.Where(i => i.IsSelected); }
		}

		public ICommand RemoveItemsCommand
		{
			get { return removeItemsCommand; }
		}

		public void CheckIfExternallyModified()
		{
			CheckIfExternallyModified(new List<string>());
		}

		/// <summary>
		/// Updates the size and the item list only when the native check reports a change. The
		/// parameterless overload passes an empty path list.
		/// </summary>
		public void CheckIfExternallyModified(ICollection<string> contentFilePaths)
		{
			EnqueueAction(() =>
			{
				if (ScatterDataNative.CheckIfExternallyModified(contentFilePaths))
				{
					UpdateOverallSize_BG();
					UpdateVisibleItems_BG();
				}
			});
		}

		public void ForceDownload(DataItem item)
		{
			EnqueueAction(() =>
			{
				ScatterDataNative.ForceDownload(item);
				UpdateSyncState_BG();
				UpdateOverallSize_BG();
			});
		}

		/// <summary>
		/// The flag is set at once on the caller's thread. Paste, archive and remove are blocked
		/// until UpdateVisibleItems_BG applies the new list.
		/// </summary>
		public void RedateItem(DataItem item, long timestamp)
		{
			this.isLoadingItems = true;

			EnqueueAction(() =>
			{
				ScatterDataNative.RedateItem(item, timestamp);
				UpdateVisibleItems_BG();
			});
		}

		public void RenameItem(DataItem item, string newName, string extension)
		{
			this.isLoadingItems = true;

			EnqueueAction(() =>
			{
				ScatterDataNative.RenameItem(item, newName, extension);
				UpdateVisibleItems_BG();
			});
		}

		public void CreateLabel(DataLabel label)
		{
			EnqueueAction(() =>
			{
				ScatterDataNative.CreateLabels(new DataLabel[] { label });
			});
		}

		/// <summary>
		/// CurrentLabel is switched right away, but its setter queues its refresh after the move
		/// action. Because the queue runs in order, the list is read from the moved label only
		/// after the move is done.
		/// </summary>
		public void MoveLabel(DataLabel label, DataLabel destLabel)
		{
			EnqueueAction(() =>
			{
				ScatterDataNative.MoveLabel(label, destLabel);
				UpdateVisibleLabels_BG();
			});
			if (label.Equals(CurrentLabel))
			{
				CurrentLabel = destLabel;
			}
		}

		public void RenameLabel(DataLabel label, string newName)
		{
			EnqueueAction(() =>
			{
				ScatterDataNative.RenameLabel(label, newName);
				UpdateVisibleLabels_BG();
			});
			// Setting the new label queues a refresh, and that refresh runs after the rename
			// action.
			if (label.Equals(CurrentLabel))
			{
				CurrentLabel = label.RenameTo(newName);
			}
		}

		public void DeleteLabel(DataLabel label)
		{
			EnqueueAction(() =>
			{
				ScatterDataNative.DeleteLabel(label);
				UpdateVisibleLabels_BG();
			});
		}

		/// <summary>
		/// Accepts either this program's own id-list format or a shell file drop list. The same
		/// order of checks is used in PasteData.
		/// </summary>
		public bool CanPasteData(IDataObject data)
		{
			return data.GetDataPresent(DataItemsClipboardData) || (data is DataObject && ((DataObject)data).ContainsFileDropList());
		}

		public void PasteClipboardData()
		{
			this.PasteData(this.currentLabel, Clipboard.GetDataObject());
		}

		/// <summary>
		/// Internal id lists only add the target label to existing items. Dropped files are
		/// imported through AddFiles, which is posted to the UI thread because it may show a
		/// confirmation dialog.
		/// </summary>
		public void PasteData(DataLabel label, IDataObject data)
		{
			if (this.isLoadingItems)
				return;

			if (data.GetDataPresent(DataItemsClipboardData))
			{
				IList<string> fileIds = data.GetData(DataItemsClipboardData) as IList<string>;
				if (fileIds != null)
				{
					this.EnqueueAction(() =>
					{
						ScatterDataNative.AddLabel(fileIds, label);
						UpdateVisibleItems_BG();
					});
				}
			}
			else if (data is DataObject && ((DataObject)data).ContainsFileDropList())
			{
				App.Instance.BeginInvoke(() => this.AddFiles(((DataObject)data).GetFileDropList().Cast<string>().ToList(), DataLabel.SOURCE_USER, label, true));
			}
		}

		/// <summary>
		/// Pending items are left out of the file drop list. Their ids are still included in the
		/// internal list, so pasting inside the program labels every selected item.
		/// </summary>
		public DataObject CreateSelectedItemsClipboardData()
		{
			IList<DataItem> items = new List<DataItem>(SelectedItems);
			DataObject data = new DataObject();

			StringCollection fileDropList = new StringCollection();
			foreach (DataItem item in items)
			{
				if (!item.IsPending)
					fileDropList.Add(item.ContentFilePath);
			}

			if (fileDropList.Count > 0)
				data.SetFileDropList(fileDropList);

			data.SetData(DataItemsClipboardData, items.Select(i => i.FileId).ToList());
			return data;
		}

		public void CopySelectedItemsToClipboard()
		{
			IList<DataItem> items = new List<DataItem>(SelectedItems);
			// A single text item goes on the clipboard as plain text, with its id attached. Any
			// other selection, including an empty one, uses the file-drop form.
			if (items.Count == 1 && items.First().IsText)
			{
				DataObject data = new DataObject();
				data.SetText(items.First().Text);
				data.SetData(DataItemsClipboardData, items.Select(i => i.FileId).ToList());
				Clipboard.SetDataObject(data);
			}
			else
			{
				Clipboard.SetDataObject(this.CreateSelectedItemsClipboardData());
			}
		}

		public void MoveSelectedItemsToArchive()
		{
			if (this.isLoadingItems)
				return;

			IList<DataItem> items = new List<DataItem>(this.SelectedItems);

			if (items.Count > 0 && !this.currentLabel.Equals(DataLabel.FOLDER_ARCHIVE))
			{
				// Items are taken out of view at once only when the current label is in the folder
				// group. Under other labels they stay shown until the next refresh.
				if (this.currentLabel.Group.Equals(DataLabel.GROUP_FOLDER))
				{
					this.RemoveVisibleItems(items);
				}

				this.EnqueueAction(() =>
				{
					ScatterDataNative.AddLabel(items.ToFileIDs(), DataLabel.FOLDER_ARCHIVE);
				});
			}
		}

		/// <summary>
		/// Removes items from view and selects the item now at the first removed item's old index.
		/// The index is capped at the last item. For example, with [a,b,c,d] and b,c removed, index
		/// 1 selects d. With c,d removed, index 2 is capped to 1 and selects b. If the list becomes
		/// empty, the index is -1 and nothing is selected. items must not be empty, and both
		/// callers check that.
		/// </summary>
		private void RemoveVisibleItems(IList<DataItem> items)
		{
			int firstSelIdx = this.visibleItems.IndexOf(items[0]);
			if (firstSelIdx < 0)
				firstSelIdx = 0;

			foreach (DataItem item in items)
				this.visibleItems.Remove(item);

			if (firstSelIdx >= visibleItems.Count)
				firstSelIdx = visibleItems.Count - 1;

			if (firstSelIdx >= 0)
				this.visibleItems[firstSelIdx].IsSelected = true;
		}

		public Brush BackgroundColor
		{
			get
			{
				// A non-blank search pattern shades the background pale yellow, which marks that
				// the list is filtered. A new brush is created on every read.
				if (string.IsNullOrWhiteSpace(currentSearchPattern))
					return new SolidColorBrush(Color.FromRgb(255, 255, 255));
				else
					return new SolidColorBrush(Color.FromRgb(255, 255, 223));
			}
		}

		public long OverallSize
		{
			get
			{
				return overallSize;
			}

			set
			{
				if (overallSize != value)
				{
					overallSize = value;
					OnPropertyChanged("OverallSize");
				}
			}
		}

		public bool IsSyncingPendingFiles
		{
			get
			{
				return isSyncingPendingFiles;
			}

			set
			{
				if (isSyncingPendingFiles != value)
				{
					isSyncingPendingFiles = value;
					OnPropertyChanged("IsSyncingPendingFiles");
				}
			}
		}

		public bool IsRemoveEnabled
		{
			get
			{
				return isRemoveEnabled;
			}

			set
			{
				if (isRemoveEnabled != value)
				{
					isRemoveEnabled = value;
					OnPropertyChanged("IsRemoveEnabled");
				}
			}
		}

		public bool IsCopyEnabled
		{
			get
			{
				return isCopyEnabled;
			}

			set
			{
				if (isCopyEnabled != value)
				{
					isCopyEnabled = value;
					OnPropertyChanged("IsCopyEnabled");
				}
			}
		}

		public bool IsRenameEnabled
		{
			get
			{
				return isRenameEnabled;
			}

			set
			{
				if (isRenameEnabled != value)
				{
					isRenameEnabled = value;
					OnPropertyChanged("IsRenameEnabled");
				}
			}
		}

		public bool IsRedateEnabled
		{
			get
			{
				return isRedateEnabled;
			}

			set
			{
				if (isRedateEnabled != value)
				{
					isRedateEnabled = value;
					OnPropertyChanged("IsRedateEnabled");
				}
			}
		}

		public bool IsMoveToArchiveEnabled
		{
			get
			{
				return isMoveToArchiveEnabled;
			}

			set
			{
				if (isMoveToArchiveEnabled != value)
				{
					isMoveToArchiveEnabled = value;
					OnPropertyChanged("IsMoveToArchiveEnabled");
				}
			}
		}

		/// <summary>
		/// In a folder other than Trash, the items get the Trash label. In Trash itself nothing
		/// happens. Under any non-folder label, that label is removed from the items.
		/// </summary>
		public void RemoveSelectedItemsFromCurrentLabel()
		{
			if (this.isLoadingItems)
				return;

			IList<DataItem> items = new List<DataItem>(SelectedItems);

			if (items.Count > 0)
			{
				if (currentLabel.Group.Equals(DataLabel.GROUP_FOLDER))
				{
					if (!currentLabel.Equals(DataLabel.FOLDER_TRASH))
					{
						RemoveVisibleItems(items);

						this.EnqueueAction(() =>
						{
							ScatterDataNative.AddLabel(items.ToFileIDs(), DataLabel.FOLDER_TRASH);
						});
					}
				}
				else
				{
					RemoveVisibleItems(items);

					// The label is taken now, so choosing another label before the action runs
					// does not change which label is removed.
					var label = currentLabel;
					this.EnqueueAction(() =>
					{
						ScatterDataNative.RemoveLabel(items.ToFileIDs(), label);
					});
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName)
		{
			var ev = this.PropertyChanged;
			if (ev != null)
				ev(this, new PropertyChangedEventArgs(propertyName));
		}

		public ObservableCollection<LabelTreeNode> VisibleLabels
		{
			get
			{
				return visibleLabels;
			}
		}

		public ObservableCollection<DataItem> VisibleItems
		{
			get
			{
				return visibleItems;
			}
		}

		public ImageSource VisibleTitleIcon
		{
			get
			{
				return visibleTitleIcon;
			}

			set
			{
				if (!value.Equals(visibleTitleIcon))
				{
					visibleTitleIcon = value;
					OnPropertyChanged("VisibleTitleIcon");
				}
			}
		}

		public string VisibleTitle
		{
			get
			{
				return visibleTitle;
			}

			set
			{
				if (!value.Equals(visibleTitle))
				{
					visibleTitle = value;
					OnPropertyChanged("VisibleTitle");
				}
			}
		}

		public string SearchPattern
		{
			get
			{
				return currentSearchPattern;
			}

			// BackgroundColor is notified too, because its value is derived from the pattern.
			set
			{
				if (!value.Equals(currentSearchPattern))
				{
					currentSearchPattern = value;
					OnPropertyChanged("SearchPattern");
					OnPropertyChanged("BackgroundColor");

					this.isLoadingItems = true;

					EnqueueAction(() =>
					{
						UpdateVisibleItems_BG();
					});
				}
			}
		}

		/// <summary>
		/// Every caller funnels native work through here, so all calls to ScatterDataNative run in
		/// order on dataLayerThread.
		/// </summary>
		private void EnqueueAction(Action action)
		{
			this.dataLayerActions.Add(action);
		}

		private void RunThread()
		{
			Action action;
			// With an infinite timeout, TryTake blocks until an action arrives. It returns false
			// only once the collection is marked complete and empty.
			while (dataLayerActions.TryTake(out action, Timeout.Infinite))
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					// A failing action is logged and the loop goes on, so one error does not stop
					// all later data work.
					Logger.LogException("Exception in Data Layer Dispatcher", e);
				}
			}
		}

		public void Configure()
		{
			EnqueueAction(() =>
			{
				// In 1000 * 1000 * 1000 * 1000L, the first product, 1,000,000,000, still fits in
				// an int. The last multiplication is done in long and gives 10^12.
				ScatterDataNative.Configure(
					App.Instance.Configuration.DataDirectoryPath,
					App.Instance.Configuration.VisibleAccountEmail,
					App.Instance.Configuration.TempDirectoryPath,
					new string[] { DataLabel.FOLDER_INBOX.Path, DataLabel.FOLDER_TRASH.Path },
					new long[] { App.Instance.Configuration.MaxInboxAge, App.Instance.Configuration.MaxTrashAge },
					new string[] {
						DataLabel.FOLDER_TRASH.Path,
						DataLabel.FOLDER_INBOX.Path,
						""
					},
					1000 * 1000 * 1000 * 1000L, // 1 TB default storage
					1000 * 1000 * 1000 * 1000L, // 1 TB default storage
					1000 * 1000 * 1000 * 1000L  // 1 TB default storage
				);

				UpdateOverallSize_BG();
				UpdateVisibleLabels_BG();
				UpdateVisibleItems_BG();
			});
		}

		public void EmptyTrash()
		{
			EnqueueAction(() =>
			{
				ScatterDataNative.ShrinkLabel(DataLabel.FOLDER_TRASH);

				UpdateVisibleItems_BG();
				UpdateOverallSize_BG();
				UpdateSyncState_BG();
			});
		}

		public void Load()
		{
			// verify the user device exists
			this.EnqueueAction(() =>
			{
				ScatterDataNative.CreateLabels(new DataLabel[] { DataLabel.DeviceLabel });
				ScatterDataNative.Shrink();

				UpdateVisibleItems_BG();
				UpdateVisibleLabels_BG();
				UpdateOverallSize_BG();
				UpdateSyncState_BG();
			});

			// automatically check if anything has been modified
			this.CheckIfExternallyModified();
		}

		public void ContinueSync()
		{
			EnqueueAction(() =>
			{
				string[] fileIds = ScatterDataNative.ContinueSync();

				if (fileIds.Length > 0)
				{
					// The "METADATA" id causes a full reload of items, labels and size. Any other
					// ids go through the visibility check below.
					if (fileIds.Contains("METADATA"))
					{
						UpdateVisibleItems_BG();
						UpdateVisibleLabels_BG();
						UpdateOverallSize_BG();
					}
					else
					{
						var fileIdsHashSet = new HashSet<string>(fileIds);

						// Otherwise the list is reloaded only if a synced id is shown now, to
						// avoid needless refreshes. visibleItems is read on the UI thread, which
						// alone changes it.
						App.Instance.BeginInvoke(() =>
						{
							foreach (DataItem item in visibleItems)
							{
								if (fileIdsHashSet.Contains(item.FileId))
								{
									// The scan runs on the UI thread, and the refresh itself is
									// queued back onto the data thread. The break ensures at most
									// one refresh is queued per sync round.
									EnqueueAction(() =>
									{
										UpdateVisibleItems_BG();
									});
									break;
								}
							}
						});
					}
				}

				// The sync state is refreshed whether or not anything was synced.
				UpdateSyncState_BG();
			});
		}

		/// <summary>
		/// The three lists are filled in parallel by GetFilesRecursive, one entry per file found.
		/// The copy and the confirmation dialog run on the calling thread, which has to be the UI
		/// thread. Only the import into the store is queued.
		/// </summary>
		public void AddFiles(ICollection<string> filePaths, DataLabel source, DataLabel label, bool manualAdd)
		{
			IList<string> sourceFilePaths = new List<string>();
			IList<string> destFilePaths = new List<string>();
			IList<DataLabel> destFolders = new List<DataLabel>();

			bool addFolders = manualAdd;
			// Folder contents are expanded only for manual adds into a folder-group label other
			// than Inbox and Trash. Anywhere else, dropped directories are skipped.
			if (!label.Group.Equals(DataLabel.GROUP_FOLDER) ||
				label.Equals(DataLabel.FOLDER_INBOX) ||
				label.Equals(DataLabel.FOLDER_TRASH))
			{
				addFolders = false;
			}

			bool addedFolders = false;
			GetFilesRecursive(label, filePaths, sourceFilePaths, destFilePaths, destFolders, addFolders, ref addedFolders);

			List<string> fileNames = sourceFilePaths.Select(p => Path.GetFileName(p)).ToList();
			List<string> extensions = sourceFilePaths.Select(p => GetExtensionWithoutDot(p)).ToList();

			if (addedFolders)
			{
				if (MessageBox.Show(string.Format("Add folder contents recursively to '{0}'?", label.Description), "Add folder",
					MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				{
					// If the user declines, nothing has been copied or queued yet, so the whole
					// add is dropped.
					return;
				}
			}

			if (manualAdd)
			{
				FileCopy.CopyWithShell(App.Instance.MainWindow, sourceFilePaths, destFilePaths);
			}
			else
			{
				for (int i = 0; i < destFilePaths.Count; i++)
					File.Copy(sourceFilePaths[i], destFilePaths[i]);
			}

			EnqueueAction(() =>
			{
				IList<DataItem> items = ScatterDataNative.AddFiles(destFilePaths, fileNames, extensions);
				IList<IList<DataLabel>> labels = new List<IList<DataLabel>>();
				// destFolders is read by item index. The pairing therefore depends on AddFiles
				// returning one item per path, in the order of destFilePaths.
				for (int i = 0; i < items.Count; i++)
					labels.Add(GetDefaultLabels(items[i], source, destFolders[i]));

				// assign default label(s) to new content
				ScatterDataNative.SetLabels(items, labels);

				if (addFolders)
				{
					// Each distinct nested folder label is created once, because a HashSet removes
					// duplicates.
					ScatterDataNative.CreateLabels(new HashSet<DataLabel>(destFolders));
					UpdateVisibleLabels_BG();
				}

				ScatterDataNative.Shrink();

				UpdateOverallSize_BG();
				UpdateVisibleItems_BG();
			});
		}

		/// <summary>
		/// Walks the given paths depth first. Each file gets a unique temporary destination and the
		/// label of the folder it was found in. Each directory becomes a child label named after
		/// the directory. For example, a directory "a" holding x.txt, dropped on label L, records
		/// x.txt with L's child "a". Paths that are neither files nor, when addFolders is set,
		/// directories are ignored.
		/// </summary>
		private void GetFilesRecursive(DataLabel folder, ICollection<string> filePaths, IList<string> sourceFilePaths, IList<string> destFilePaths, IList<DataLabel> destFolders, bool addFolders, ref bool addedFolders)
		{
			foreach (var filePath in filePaths)
			{
				if (File.Exists(filePath))
				{
					sourceFilePaths.Add(filePath);
					destFilePaths.Add(GetTemporaryFileName(GetExtensionWithoutDot(filePath)));
					destFolders.Add(folder);
				}
				else if (addFolders && Directory.Exists(filePath))
				{
					// The ref flag tells AddFiles whether to ask the user before going on.
					addedFolders = true;

					var nestedFolder = folder.CreateChild(Path.GetFileName(filePath));

					var nestedFilePaths = new List<string>(Directory.EnumerateFileSystemEntries(filePath));

					GetFilesRecursive(nestedFolder, nestedFilePaths, sourceFilePaths, destFilePaths, destFolders, addFolders, ref addedFolders);
				}
			}
		}

		private string GetTemporaryFileName(string extension)
		{
			// The name is "tmp-" plus a new GUID, so concurrent adds cannot collide in the temp
			// directory.
			return Path.Combine(App.Instance.Configuration.TempDirectoryPath, "tmp-" + Guid.NewGuid().ToString() + "." + extension);
		}

		/// <summary>
		/// For example, "report.pdf" gives "pdf". A path with no extension gives an empty string.
		/// </summary>
		private string GetExtensionWithoutDot(string path)
		{
			string extension = Path.GetExtension(path);
			if (extension.StartsWith("."))
				extension = extension.Substring(1);
			return extension;
		}

		public void AddFile(string tempFilePath, string fileName, string extension, params DataLabel[] labels)
		{
			EnqueueAction(() =>
			{
				IList<DataItem> items = ScatterDataNative.AddFiles(
					new string[] { tempFilePath },
					new string[] { fileName },
					new string[] { extension }
				);

				// assign default label(s) to new content
				ScatterDataNative.SetLabels(
					items,
					new List<DataLabel>[] { GetDefaultLabels(items[0], labels) }
				);

				ScatterDataNative.Shrink();

				UpdateOverallSize_BG();
				UpdateVisibleItems_BG();
			});
		}

		/// <summary>
		/// The device label always comes first, followed by the given labels and then at most one
		/// type label. The type checks are tried in order and the first match wins, so an item that
		/// counts as both URL and text gets only TYPE_URL.
		/// </summary>
		private List<DataLabel> GetDefaultLabels(DataItem item, params DataLabel[] labels)
		{
			var list = new List<DataLabel>() { DataLabel.DeviceLabel };
			list.AddRange(labels);

			if (item.IsUrl)
				list.Add(DataLabel.TYPE_URL);
			else if (item.IsEmail)
				list.Add(DataLabel.TYPE_EMAIL);
			else if (item.IsText)
				list.Add(DataLabel.TYPE_TEXT);
			else if (item.IsImage)
				list.Add(DataLabel.TYPE_IMAGE);
			else if (item.IsPdf)
				list.Add(DataLabel.TYPE_PDF);
			else if (item.IsDoc)
				list.Add(DataLabel.TYPE_OFFICE_DOC);
			else if (item.IsPpt)
				list.Add(DataLabel.TYPE_OFFICE_PPT);
			else if (item.IsXls)
				list.Add(DataLabel.TYPE_OFFICE_XLS);

			return list;
		}

		public DataLabel CurrentLabel
		{
			get
			{
				return currentLabel;
			}

			set
			{
				// isLoadingItems is set before the refresh is queued, and the title and command
				// states update at once. The item list changes only after the background query
				// returns.
				if (!value.Equals(currentLabel))
				{
					this.isLoadingItems = true;

					currentLabel = value;
					this.UpdateTitle();
					this.UpdateCommandStates();
					OnPropertyChanged("CurrentLabel");

					EnqueueAction(() =>
					{
						UpdateVisibleItems_BG();
					});
				}
			}
		}

		public void OnItemSelectionChanged()
		{
			UpdateCommandStates();
		}

		/// <summary>
		/// CommandStateChanged is raised even when no flag changed, so every command asks for
		/// CanExecute again. SelectedItems is enumerated twice here.
		/// </summary>
		private void UpdateCommandStates()
		{
			var anyItemSelection = SelectedItems.Any();
			bool oneItemSelected = SelectedItems.Count() == 1;

			IsRemoveEnabled = currentLabel.Equals(DataLabel.FOLDER_TRASH) ? false : anyItemSelection;
			IsMoveToArchiveEnabled = currentLabel.Equals(DataLabel.FOLDER_ARCHIVE) ? false : anyItemSelection;
			IsRenameEnabled = oneItemSelected;
			IsRedateEnabled = oneItemSelected;
			IsCopyEnabled = anyItemSelection;

			var ev = CommandStateChanged;
			if (ev != null)
			{
				ev(this, new EventArgs());
			}
		}

		private void UpdateTitle()
		{
			// For example, a label described as "Inbox" gives the title "Inbox - Scatter".
			VisibleTitle = currentLabel.Description + " - Scatter";
			VisibleTitleIcon = currentLabel.Icon;
		}

		/// <summary>
		/// The value is read on the data thread and only assigned on the UI thread, where the
		/// change notification is raised.
		/// </summary>
		private void UpdateOverallSize_BG()
		{
			long overallSize = ScatterDataNative.OverallSize;

			App.Instance.BeginInvoke(() =>
			{
				this.OverallSize = overallSize;
			});
		}

		private void UpdateSyncState_BG()
		{
			bool newIsSyncingPendingFiles = ScatterDataNative.IsSyncingPendingFiles;

			App.Instance.BeginInvoke(() =>
			{
				this.IsSyncingPendingFiles = newIsSyncingPendingFiles;
			});
		}

		private void UpdateVisibleLabels_BG()
		{
			IList<DataLabel> userLabels = ScatterDataNative.GetAllUserLabels();

			App.Instance.BeginInvoke(() =>
			{
				LabelTreeNode.UpdateVisibleTree(visibleLabels, userLabels);
			});
		}

		private void UpdateVisibleItems_BG()
		{
			// query the data
			IList<DataItem> items = ScatterDataNative.ListContentItems(currentLabel.Path, currentSearchPattern.Trim());

			App.Instance.BeginInvoke(() =>
			{
				// isLoadingItems is cleared only after the new list and command states are
				// applied. Blocked operations then act on the list the user actually sees.
				DataItem.UpdateVisibleList(visibleItems, items);
				UpdateCommandStates();
				isLoadingItems = false;
			});
		}
	}
}
