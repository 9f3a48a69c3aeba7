/*
 * Represents one stored file as a bindable list item. Its identity comes from its file id and its
 * content kind from its extension; URL and email kinds come from reading the file's single line on
 * each access. Renames and redates are passed to App.Instance.DataModel before the property change
 * is raised, and the setters always end their editing mode. Selection changes are reported to the
 * data model after listeners are notified. Image previews load on a worker thread and return
 * through App.Instance.BeginInvoke while a placeholder is shown, and UpdateVisibleList carries
 * selection across list refreshes by matching items on file id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Drarovia.Scatter {
	/// <summary>
	/// An item stored within a local <see cref="DataModel"/>.
	/// </summary>
	public class DataItem : INotifyPropertyChanged, ISelectableListViewItemBase {
		// Never changes.
		private readonly string contentFilePath;
		private readonly long size;
		private readonly bool isPending;
		/// <summary>
		/// Extension without a leading dot. The Is* properties match it case-insensitively, and it
		/// is appended after a '.' when a rename has none.
		/// </summary>
		private readonly string extension;
		private readonly string fileId;
		// State.
		private ImageSource previewImage;
		/// <summary>
		/// Set on the first request and never cleared, so each item queues at most one preview load
		/// and a failed load is not retried.
		/// </summary>
		private bool isPreviewImageLoading;
		/// <summary>
		/// Milliseconds counted from BASE_TIMESTAMP, as converted by DateString.
		/// </summary>
		private long timestamp;
		private string visibleFileName;
		private bool isRenaming;
		private bool isRedating;
		private bool isSelected;

		// ---------------------------------------------------------------------
		// Constructor
		// ---------------------------------------------------------------------

		public DataItem(string fileId, string absolutePath, string nameStart,
		                string extension, long size, long timestamp, bool isPending) {
			this.fileId = fileId;
			// Forward slashes become backslashes, so the stored path is in Windows form for the
			// file reads below.
			this.contentFilePath = absolutePath.Replace('/', '\\');
			// nameStart only seeds the displayed name; the extension is kept separately.
			this.visibleFileName = nameStart;
			this.size = size;
			this.extension = extension;
			this.timestamp = timestamp;
			this.isPending = isPending;
		}

		/// <summary>
		/// <para>
		/// Updates the <see cref="ObservableRangeCollection{DataItem}"/> with the supplied
		/// items, that will be observed by a <see cref="ListView"/>.
		/// </para>
		/// </summary>
		/// <para>
		/// This function preserves the <see cref="IsSelected"/> property of
		/// <see cref="DataItem"/>s.
		/// </para>
		public static void UpdateVisibleList(ObservableRangeCollection<DataItem> visibleItems, IList<DataItem> items) {
			// Equality is by file id, so a freshly built item with the id of a selected visible
			// item inherits its selection. Each restored selection also raises
			// OnItemSelectionChanged on the data model.
			var previousSelections = new HashSet<DataItem>(visibleItems.Where(i => i.IsSelected));
			foreach (var item in items) {
				if (previousSelections.Contains(item)) {
					item.IsSelected = true;
				}
			}
			// Selections are restored before SetContent, so the list receives the new items
			// already selected.
			visibleItems.SetContent(items);
		}

		// ---------------------------------------------------------------------
		// IEquatable<DataItem>
		// ---------------------------------------------------------------------

		public bool Equals(DataItem value) {
			// Identity is the file id alone; name, date and selection take no part, which lets the
			// HashSet in UpdateVisibleList match items across refreshes.
			return fileId.Equals(value.fileId);
		}

		public override int GetHashCode() {
			return fileId.GetHashCode();
		}

		public override bool Equals(object obj) {
			var data = obj as DataItem;
			if (data == null) return false;
			return Equals(data);
		}

		// ---------------------------------------------------------------------
		// INotifyPropertyChanged
		// ---------------------------------------------------------------------

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		// ---------------------------------------------------------------------
		// Properties
		// ---------------------------------------------------------------------

		/// <summary>
		/// The unique id file that identifies this file.
		/// </summary>
		public string FileId { get { return fileId; } }

		/// <summary>
		/// The absolute path of the real content file.
		/// </summary>
		public string ContentFilePath { get { return contentFilePath; } }

		// ---------------------------------------------------------------------
		// Properties (content type)
		// ---------------------------------------------------------------------

		public bool IsImage {
			get {
				return
					extension.Equals("jpg", StringComparison.OrdinalIgnoreCase) ||
					extension.Equals("jpeg", StringComparison.OrdinalIgnoreCase) ||
					extension.Equals("png", StringComparison.OrdinalIgnoreCase);
			}
		}

		public bool IsDoc {
			get {
				return
					extension.Equals("doc", StringComparison.OrdinalIgnoreCase) ||
					extension.Equals("docx", StringComparison.OrdinalIgnoreCase);
			}
		}

		public bool IsPpt {
			get {
				return
					extension.Equals("ppt", StringComparison.OrdinalIgnoreCase) ||
					extension.Equals("pptx", StringComparison.OrdinalIgnoreCase);
			}
		}

		public bool IsXls {
			get {
				return
					extension.Equals("xls", StringComparison.OrdinalIgnoreCase) ||
					extension.Equals("xlsx", StringComparison.OrdinalIgnoreCase);
			}
		}

		public bool IsPdf { get { return extension.Equals("pdf", StringComparison.OrdinalIgnoreCase); } }

		/// <summary>
		/// Subset of image files, that preview as images.
		/// </summary>
		public ImageSource ImagePreview {
			get {
				if (!IsImage) return null;
				// Pending items, and items whose load is already queued, fall through to the
				// placeholder below.
				if (!isPending) {
					if (previewImage != null) return previewImage;
					if (!isPreviewImageLoading) {
						isPreviewImageLoading = true;
						// Decoding runs on a worker thread and the result is applied through
						// BeginInvoke. Raising ImagePreview makes bindings read this getter again,
						// and it then returns the cached image.
						MyThreadPool.QueueUserWorkItem(() => {
							try {
								ImageSource image = PreviewImageLoader.LoadPreviewImage(contentFilePath);
								App.Instance.BeginInvoke(new Action(()=> {
									previewImage = image;
									OnPropertyChanged("ImagePreview");
								}));
							} catch {
								// Ignore preview load errors.
							}
						});
					}
				}
				// Placeholder from the application's own resources, built anew on each call until
				// the preview is ready.
				return new BitmapImage(new Uri(
					"pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name +
					";component/resources/empty.png", UriKind.Absolute));
			}
		}

		// ---------------------------------------------------------------------
		// Properties (editable)
		// ---------------------------------------------------------------------
		
		public string VisibleFileName {
			get { return visibleFileName; }
			set {
				// The sentinel "<null>" skips the rename but still ends rename mode below.
				if (!(VALUE_NULL.Equals(value))) {
					// Only allow valid filenames.
					string newName = value.Trim();
					// Example: input " report " with extension "pdf" becomes "report.pdf";
					// "report.v2" is kept as typed because it already has a dot, and an empty name
					// is passed on empty.
					if (newName.Length > 0 && extension.Length > 0 && !newName.Contains(".")) {
						newName = newName + "." + extension;
					}
					// The data model is told first. If RenameItem throws, neither the local name
					// nor rename mode changes here.
					App.Instance.DataModel.RenameItem(this, newName, extension);
					visibleFileName = newName;
					OnPropertyChanged("VisibleFileName");
				}
				IsRenaming = false;
			}
		}

		public bool IsSelected {
			get { return isSelected; }
			set {
				if (value != isSelected) {
					isSelected = value;
					OnPropertyChanged("IsSelected");
					// Every actual change, including those made by UpdateVisibleList, is reported
					// to the data model after listeners see the new value.
					App.Instance.DataModel.OnItemSelectionChanged();
				}
			}
		}

		/// <summary>
		/// Can only be toggled to <c>true</c> for files and images.
		/// </summary>
		public bool IsRenaming {
			get { return isRenaming; }
			set {
				// IsFile is false only for text and images, so this rejects exactly text items: a
				// .txt item cannot enter rename mode. Turning rename mode off is always allowed.
				if (value && !IsFile && !IsImage) return;
				if (value != isRenaming) {
					isRenaming = value;
					OnPropertyChanged("IsRenaming");
				}
			}
		}

		public bool IsRedating {
			get {
				return isRedating;
			}
			set {
				if (value != isRedating) {
					isRedating = value;
					OnPropertyChanged("IsRedating");
				}
			}
		}

		public string SizeString {
			get {
				return StringUtil.GetFileSizeString(size);
			}
		}

		public string DateString {
			get {
				// timestamp counts milliseconds from BASE_TIMESTAMP, and one millisecond is 10000
				// ticks. For example, timestamp 60000 adds 600000000 ticks, one minute past the
				// base, which is then shown in local time.
				DateTime absoluteDateTime = new DateTime(BASE_TIMESTAMP + timestamp * 10000L, DateTimeKind.Utc).ToLocalTime();
				return string.Format("{0} {1}", absoluteDateTime.ToShortDateString(), absoluteDateTime.ToShortTimeString());
			}
			set {
				DateTime dateValue;
				// Text is parsed in the current culture, read as local time unless it carries an
				// offset, and converted back to UTC milliseconds; the integer division drops
				// sub-millisecond ticks. Unparseable input or "<null>" leaves the date unchanged
				// but still ends redate mode.
				if (!VALUE_NULL.Equals(value) && DateTime.TryParse(value.Trim(), out dateValue)) {
					timestamp = (dateValue.ToUniversalTime().Ticks - BASE_TIMESTAMP) / 10000L;
					App.Instance.DataModel.RedateItem(this, timestamp);
					OnPropertyChanged("DateString");
				}
				IsRedating = false;
			}
		}
		

		// ---------------------------------------------------------------------
		// Properties (dynamic)
		// ---------------------------------------------------------------------
		
		public bool IsPending { get { return isPending; } }

		public ImageSource FileIcon {
			get {
				// Text and image items return null here.
				if (!IsFile) return null;
				return FileTypeIcons.IconFromExtension(extension);
			}
		}

		// ---------------------------------------------------------------------
		// Properties (derived)
		// ---------------------------------------------------------------------

		public bool IsFile { get { return !IsText && !IsImage; } }
		
		public string Target {
			get {
				// A URL wins over an email address; anything else, including plain text, targets
				// the content file itself.
				if (IsUrl) return Url;
				if (IsEmail) return Email;
				return contentFilePath;
			}
		}

		/// <summary>
		/// Each check re-reads the file through Email or Url, so IsPlainText may open the file
		/// twice.
		/// </summary>
		public bool IsEmail { get { return Email != string.Empty; } }

		public bool IsUrl { get { return Url != string.Empty; } }

		public string Url {
			get {
				if (isPending) return string.Empty;
				if (!IsText) return string.Empty;
				try {
					using (var reader = new StreamReader(new FileStream(contentFilePath, FileMode.Open))) {
						string line1 = reader.ReadLine();
						// Only a file of exactly one line qualifies: empty files and files with a
						// second line both yield empty.
						if (line1 == null) return string.Empty;
						if (reader.ReadLine() != null) return string.Empty;
						line1 = line1.Trim();
						// The prefix test is case-sensitive, so a line starting "HTTP:" is not
						// treated as a URL.
						if (line1.StartsWith("http:") || line1.StartsWith("https:")) {
							return line1;
						}
					}
				} catch {
					// Ignore. Return empty.
				}
				return string.Empty;
			}
		}

		public string EmailUrl {
			get {
				return "mailto:" + Email;
			}
		}

		public string Email {
			get {
				if (isPending) return string.Empty;
				if (!IsText) return string.Empty;
				try {
					using (var reader = new StreamReader(new FileStream(contentFilePath, FileMode.Open))) {
						string line1 = reader.ReadLine();
						if (line1 == null) return string.Empty;
						if (reader.ReadLine() != null) return string.Empty;
						line1 = line1.Trim();
						if (line1.Count(c => c == '@') == 1 && line1.Contains('.') && char.IsLetterOrDigit(line1[0])) {
							return line1;
						}
					}
				} catch {
					// Ignore. Return empty.
				}
				return string.Empty;
			}
		}

		public bool IsPlainText { get { return IsText && !IsUrl && !IsEmail; } }

		public bool IsText { get { return extension.Equals("txt", StringComparison.OrdinalIgnoreCase); } }
		
		/// <summary>
		/// Reads the whole file on each access. Unlike Url, Email and PreviewText, a read failure
		/// is not caught here.
		/// </summary>
		public string Text { get {
				if (IsText && !IsPending) {
					using (var reader = new StreamReader(new FileStream(contentFilePath, FileMode.Open))) {
						return reader.ReadToEnd();
					}
				} else {
					return null;
				}
			}
		}
		
		public string PreviewText {
			get {
				if (IsText) {
					if (isPending) {
						return "...";
					}
					try {
						using (var reader = new StreamReader(new FileStream(contentFilePath, FileMode.Open))) {
							string content = "";
							string line; int lineCount = 0;
							while ((line = reader.ReadLine()) != null) {
								if (content.Length > 0) content += Environment.NewLine;
								// Example: a six-line file yields lines one to four joined by
								// newlines, then a newline and "...". At the fifth line lineCount
								// has reached 4, so reading stops there.
								if (lineCount++ >= 4) {
									content += "...";
									break;
								}
								content += line;
							}
							// An empty file falls through to String.Empty, the same as a read
							// error.
							if (content.Length > 0) {
								return content;
							}
						}
					} catch {
						// Ignore.
					}
				}
				return String.Empty;
			}
		}

		private const long BASE_TIMESTAMP = 621355968000000000L; // 1/1/1970 as Ticks
		private const string VALUE_NULL = "<null>";
	}

	public static class DataItemExtensions {

		// awaiting covariance for ICollection<> or IList<>
		public static ICollection<string> ToFileIDs(this ICollection<DataItem> items) {
			// Keeps the enumeration order of items, and duplicates are kept.
			IList<string> files = new List<string>();
			foreach (var item in items) files.Add(item.FileId);
			return files;
		}
	}
}
