/*
 * Models a label as an immutable slash-separated path whose first segment is its group, such as
 * "Folder/Inbox/Unread". Group, name, parent and the other structural properties are computed from
 * that string on each access. Labels are compared and hashed by path, so any two instances with
 * the same path are interchangeable, including fresh copies of the built-in ones. A fixed list of
 * built-in labels sets the sort order and drives icon choice, and user labels sort by name after
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Drarovia.Scatter {
	/// <summary>
	/// A tag name for an <see cref="DataItem"/>.
	/// </summary>
	/// <remarks>
	/// Don't use inheritance for different types of labels, because they need to
	/// interoperate.
	/// </remarks>
	public class DataLabel : IEquatable<DataLabel>, IComparable<DataLabel> {

		public static string GROUP_FOLDER = "Folder";
		public static string GROUP_DEVICE = "Device";
		public static string GROUP_PRIORITY = "Priority";
		public static string GROUP_SOURCE = "Source";
		public static string GROUP_TYPE = "Type";

		/// <summary>
		/// Static fields initialize in textual order, so these must stay above BuiltInLabels, which
		/// would otherwise capture nulls.
		/// </summary>
		public static readonly DataLabel FOLDER_INBOX = Create("Folder/Inbox");
		public static readonly DataLabel FOLDER_ARCHIVE = Create("Folder/Archive");
		public static readonly DataLabel FOLDER_TRASH = Create("Folder/Trash");

		public static readonly DataLabel PRIORITY_HIGH = Create("Priority/High");
		public static readonly DataLabel PRIORITY_MEDIUM = Create("Priority/Medium");
		public static readonly DataLabel PRIORITY_LOW = Create("Priority/Low");

		public static readonly DataLabel SOURCE_CLIPBOARD = Create("Source/Clipboard");
		public static readonly DataLabel SOURCE_CAMERA = Create("Source/Photos");
		public static readonly DataLabel SOURCE_DOWNLOADS = Create("Source/Downloads");
		public static readonly DataLabel SOURCE_USER = Create("Source/User");

		public static readonly DataLabel TYPE_TEXT = Create("Type/Text");
		public static readonly DataLabel TYPE_URL = Create("Type/Text/Url");
		public static readonly DataLabel TYPE_EMAIL = Create("Type/Text/Email");
		public static readonly DataLabel TYPE_IMAGE = Create("Type/Image");
		public static readonly DataLabel TYPE_AUDIO = Create("Type/Audio");
		public static readonly DataLabel TYPE_VIDEO = Create("Type/Video");
		public static readonly DataLabel TYPE_PDF = Create("Type/Pdf");
		public static readonly DataLabel TYPE_OFFICE = Create("Type/Office");
		public static readonly DataLabel TYPE_OFFICE_DOC = Create("Type/Office/Document");
		public static readonly DataLabel TYPE_OFFICE_PPT = Create("Type/Office/Presentation");
		public static readonly DataLabel TYPE_OFFICE_XLS = Create("Type/Office/Spreadsheet");

		/// <summary>
		/// CompareTo sorts the built-in labels first, in the order of this list.
		/// </summary>
		public static readonly IList<DataLabel> BuiltInLabels = new List<DataLabel> {
			FOLDER_INBOX, FOLDER_TRASH, FOLDER_ARCHIVE,
			PRIORITY_HIGH, PRIORITY_MEDIUM, PRIORITY_LOW,
			SOURCE_CLIPBOARD, SOURCE_CAMERA, SOURCE_DOWNLOADS, SOURCE_USER,
			TYPE_IMAGE, TYPE_AUDIO, TYPE_VIDEO, TYPE_PDF, TYPE_TEXT,
			TYPE_URL, TYPE_EMAIL, TYPE_OFFICE, TYPE_OFFICE_DOC, TYPE_OFFICE_PPT,
			TYPE_OFFICE_XLS
		};
		
		public ImageSource Icon {
			get {
				// Exact built-in labels are checked first, then labels fall back by group. A user
				// "Priority/Urgent" gets the empty star and "Device/Laptop" the mobile icon; any
				// other group, including user folders, gets the folder icon.
				if (Equals(FOLDER_INBOX)) return ResourceExtensions.GetIconResource("pastebox3.png");
				if (Equals(FOLDER_TRASH)) return ResourceExtensions.GetIconResource("trash3.png");
				if (Equals(FOLDER_ARCHIVE)) return ResourceExtensions.GetIconResource("archive3.png");
				if (Equals(PRIORITY_HIGH)) return ResourceExtensions.GetIconResource("star_full.png");
				if (Equals(PRIORITY_MEDIUM)) return ResourceExtensions.GetIconResource("star_half.png");
				if (Equals(PRIORITY_LOW)) return ResourceExtensions.GetIconResource("star_none.png");
				if (Group.Equals(GROUP_PRIORITY)) return ResourceExtensions.GetIconResource("star_none.png");
				if (Group.Equals(GROUP_DEVICE)) return ResourceExtensions.GetIconResource("mobile.png");
				if (Group.Equals(GROUP_SOURCE)) return ResourceExtensions.GetIconResource("outbox.png");
				if (Group.Equals(GROUP_TYPE)) return ResourceExtensions.GetIconResource("file_download.png");
				return ResourceExtensions.GetIconResource("folder3.png");
			}
		}

		public int CompareTo(DataLabel other) {
			// Built-in labels come first, in the order of BuiltInLabels, and user labels follow in
			// name order: a user label's index of -1, taken unsigned, is larger than any other.
			int index = BuiltInLabels.IndexOf(this), otherIndex = BuiltInLabels.IndexOf(other);
			if (index >= 0 || otherIndex >= 0) return ((uint)index).CompareTo((uint)otherIndex);
			return StringComparer.OrdinalIgnoreCase.Compare(Name, other.Name);
		}
		

		// ---------------------------------------------------------------------
		// Properties
		// ---------------------------------------------------------------------

		public static DataLabel DeviceLabel {
			get {
				// A '/' in the machine name would add a path segment, so it is replaced by a space
				// to keep the device name as one Name. Each access creates a new instance, which
				// still equals earlier ones by path.
				return Create(GROUP_DEVICE + "/" + Environment.MachineName.Replace('/', ' '));
			}
		}


		// ---------------------------------------------------------------------
		// Constructor
		// ---------------------------------------------------------------------


		private DataLabel(String path) {
			this.path = path;
		}

		public static DataLabel Create(string group, string name) {
			return Create(group + "/" + name);
		}

		public DataLabel CreateChild(string name) {
			return Create(path + "/" + name);
		}

		public DataLabel RenameTo(string newName) {
			// Only the last segment changes. "Folder/Inbox/Unread" renamed to "Read" gives
			// "Folder/Inbox/Read"; top-level "Folder/Work" has no Parent and gives "Folder/" plus
			// the new name.
			if (Parent != null) {
				return Create(Parent.Path + "/" + newName);
			} else {
				return Create(Group + "/" + newName);
			}
		}

		public bool IsBuiltIn {
			// Contains uses Equals, so any label with a built-in path counts, not only the static
			// instances.
			get { return BuiltInLabels.Contains(this); }
		}

		/// <summary>
		/// Unique name of a this label.
		/// </summary>
		public string Description {
			get {
				// Folder labels drop their group, so "Folder/Inbox/Unread" is described as
				// "Inbox/Unread", while "Type/Pdf" keeps its whole path.
				if (GROUP_FOLDER.Equals(Group)) {
					return FullName;
				} else {
					return path;
				}
			}
		}

		public string FullName {
			get {
				// Everything after the first '/': "Type/Office/Document" gives "Office/Document".
				int sep = path.IndexOf('/');
				return path.Substring(sep + 1, path.Length - sep - 1);
			}
		}
		public string Group {
			get { return path.Substring(0, path.IndexOf('/')); }
		}
		public string Name {
			get {
				// Last segment: "Type/Office/Document" gives "Document".
				int sep = path.LastIndexOf('/');
				return path.Substring(sep + 1, path.Length - sep - 1);
			}
		}
		public DataLabel Parent {
			get {
				// The parent is cut at the last '/'. If what remains has no '/', it is only the
				// group, so "Type/Office" has no parent while "Type/Office/Document" has parent
				// "Type/Office".
				int sep = path.LastIndexOf('/');
				String parent = path.Substring(0, sep);
				if (!parent.Contains('/')) {
					return null;
				} else {
					return Create(parent);
				}
			}
		}
		public string Path { get { return path; } }
		
		// ---------------------------------------------------------------------
		// Public.
		// ---------------------------------------------------------------------
		
		public static DataLabel Create(String path) {
			// No validation is done. The path must hold a group and at least one '/', because the
			// property getters above depend on it.
			return new DataLabel(path);
		}

		// ---------------------------------------------------------------------
		// Overrides.
		// ---------------------------------------------------------------------

		///<summary>
		///Returns a string that represents the current object.
		///</summary>
		///
		///<returns>
		///A string that represents the current object.
		///</returns>
		public override string ToString() {
			return path;
		}

		#region IEquatable<DataLabel>

		public bool Equals(DataLabel other) {
			// Paths are compared ordinally and case-sensitively, while CompareTo orders user
			// labels ignoring case.
			return path.Equals(other.path);
		}

		public override bool Equals(Object obj) {
			var label = obj as DataLabel;
			// Delegates to the typed Equals, so equality holds only between DataLabel instances
			// with identical paths.
			return label != null && label.Equals(this);
		}

		public override int GetHashCode() {
			// Hashes the same path string that Equals compares, keeping hash-based lookups
			// consistent with equality.
			return path.GetHashCode();
		}

		#endregion

		// 'Folder/Inbox/Unread'
		readonly private string path;
	}
}
