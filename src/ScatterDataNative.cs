/*
 * Wraps the native ScatterLib.dll C interface for a labeled file store, covering configuration,
 * shrinking, adding and listing files, label edits, renaming, deleting and sync calls. Public
 * static methods turn managed collections into array_t blocks of UTF-8 string pointers or int64
 * values allocated with AllocUtils, call the native export, then free those blocks themselves.
 * Results from native code, whether string arrays, fileinfo_t records and arrays, or single
 * strings, are copied into managed strings and then handed back to the library's release
 * functions. Scalar string parameters go through Utf8Marshaler, which frees its UTF-8 copy after
 * the call, while ReleasingUtf8Unmarshaler frees returned strings with releaseString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Drarovia.Scatter {

    /// <summary>
    /// Every extern is private, so callers go through the public wrappers, which keep each
    /// allocation paired with the matching release on the side that made it.
    /// </summary>
    internal static class ScatterDataNative {

        /// <summary>
        /// The three path and name strings become temporary UTF-8 buffers through Utf8Marshaler;
        /// the three arrays are array_t blocks that Configure builds before this call and frees
        /// after it.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_configure(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string dataDirAbsolutePath,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string accountName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string tempDirPath,
            array_t ageShrinkLabels,
            array_t ageShrinkMaxSeconds,
            array_t sizeShrinkLabels,
            long maxSize,
            long maxMobileFileTransferSize,
            long maxDownloadFileSize);
        
        /// <summary>
        /// The bool is marshaled as a single byte (I1), matching a one-byte C bool rather than the
        /// four-byte Win32 BOOL default.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool scatter_shrink();

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern long scatter_getOverallSize();

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool scatter_shrinkLabel(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string label);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool scatter_checkIfExternallyModified(
            array_t contentFilepaths);

        /// <summary>
        /// The returned char pointer is owned by the library; ReleasingUtf8Unmarshaler copies it
        /// into a managed string and then gives it back through releaseString.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(ScatterDataNative)}+{nameof(ReleasingUtf8Unmarshaler)}")]
        private static extern string scatter_addFile(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string tempFilePath,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string fileName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string extension);

        /// <summary>
        /// The three input arrays are parallel, and the returned array_t holds fileinfo_t records
        /// that are returned through releaseFileInfoArray (see UnmarshalFileInfoArray).
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern array_t scatter_addFiles(
            array_t tempFilePaths,
            array_t fileNames,
            array_t extensions);

        /// <summary>
        /// maxCount caps how many records come back; ListContentItems passes 5000.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern array_t scatter_listAllContentFilesMatching(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string label,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string searchPattern,
            int maxCount);

        /// <summary>
        /// The fileinfo_t comes back by value, but its four string pointers still point into
        /// library memory until releaseFileInfo is called.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Struct)]
        private static extern fileinfo_t scatter_getContentFileInfo(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string fileId);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool scatter_isContentFileMatching(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string fileId,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string label,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string searchPattern);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_delete(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string fileId);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_renameFile(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string fileId,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string newNameOpt,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string extensionOpt);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_redateFiles(
            array_t fileIDs,
            long timestamp);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern array_t scatter_getLabels(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string fileId);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_setLabels(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string fileId,
            array_t labels);

        /// <summary>
        /// labels is an array_t whose elements are themselves array_t string arrays, one per entry
        /// of fileIds and in the same order (see MarshalStringArrayArray).
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_setFilesLabels(
            array_t fileIds,
            array_t labels);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_addLabel(
            array_t fileIDs,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string label);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_removeLabel(
            array_t fileIDs,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string label);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern array_t scatter_getSelectedLabelsFor(
            array_t fileIDs);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern array_t scatter_getAllLabels();

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_createLabel(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string label);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_createLabels(
            array_t labels);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_renameLabel(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string label,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string newName);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_moveLabel(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string label,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string destLabel);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_deleteLabel(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = $"{nameof(Drarovia)}.{nameof(Scatter)}.{nameof(Utf8Marshaler)}")]
            string label);

        /// <summary>
        /// The returned string array is library-allocated; ContinueSync copies it and releases it
        /// through UnmarshalStringArray.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern array_t scatter_continueSync();

        /// <summary>
        /// ForceDownload releases the returned string array immediately without reading it.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern array_t scatter_forceDownload(array_t fileIDs);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool scatter_isSyncingPendingFiles();

        /// <summary>
        /// These release functions take only memory the library returned; blocks built here with
        /// AllocUtils are freed by the ReleaseManagedSideAllocated helpers instead.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void releaseString(IntPtr s);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void releaseStringArray(array_t sArr);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void releaseFileInfo(fileinfo_t fi);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void releaseFileInfoArray(array_t fiArr);

        /// <summary>
        /// Mirrors a C struct of an int count followed by a pointer; ptr points at count
        /// consecutive elements whose type depends on the call: char pointers, int64 values,
        /// fileinfo_t records or nested array_t headers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct array_t {
            public int count;
            public IntPtr ptr;
        }

        /// <summary>
        /// Field order and types must match the native struct exactly, because both by-value
        /// returns and PtrToStructure in UnmarshalFileInfoArray read it with this layout; isPending
        /// is one byte where any nonzero value means true.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct fileinfo_t {
            public IntPtr fileId;
            public IntPtr contentFilePath;
            public IntPtr visibleFileName;
            public IntPtr extension;
            public byte isPending;
            public long size;
            public long timestamp;
        }

        /// <summary>
        /// Managed copy of fileinfo_t holding strings instead of native pointers, so it stays valid
        /// after the native record has been released.
        /// </summary>
        public struct FileInfo {
            public string fileId;
            public string contentFilePath;

            public string visibleFileName;
            public string extension;

            public bool isPending;

            public long size;

            public long timestamp;
        }
        

        /// <summary>
        /// Used only on return values: it inherits the UTF-8 to string conversion from
        /// Utf8Marshaler and changes only how the native buffer is freed.
        /// </summary>
        private class ReleasingUtf8Unmarshaler : Utf8Marshaler {
            private static ReleasingUtf8Unmarshaler staticInstance;

            /// <summary>
            /// Marshaling a managed string outward would need a buffer the library did not
            /// allocate, so this direction throws.
            /// </summary>
            public override IntPtr MarshalManagedToNative(object managedObj) {
                throw new InvalidOperationException($"{nameof(ReleasingUtf8Unmarshaler)} is only supported for unmarshaling");
            }

            /// <summary>
            /// Runs after the runtime has copied the returned string, so the buffer goes back to
            /// the library's allocator instead of Utf8NativeUtils.
            /// </summary>
            public override void CleanUpNativeData(IntPtr pNativeData) {
                releaseString(pNativeData);
            }

            /// <summary>
            /// The runtime looks up a static GetInstance on the type named in MarshalType; new
            /// hides the base method so this type's own cached instance is returned, created on
            /// first call.
            /// </summary>
            public static new ICustomMarshaler GetInstance(string cookie) {
                if (staticInstance == null) {
                    return (staticInstance = new ReleasingUtf8Unmarshaler());
                }
                return staticInstance;
            }
        }

        /// <summary>
        /// Builds three temporary array_t blocks, passes them with the scalars to
        /// scatter_configure, and frees the blocks once the call returns, so those buffers exist
        /// only for the duration of the call.
        /// </summary>
        public static void Configure(
                string dataDirAbsolutePath, 
                string accountName, 
                string tempDirPath, 
                string[] ageShrinkLabels,
                long[] ages,
                string[] sizeShrinkLabels,
                long maxSize,
                long maxMobileFileTransferSize,
                long maxDownloadFileSize) {
            // Utf8Marshaler.MarshalManagedToNative throws for anything failing the is-string test,
            // null included, so a missing account name is sent as an empty string.
            accountName = accountName ?? String.Empty;

            var ageShrinkLabelsArr = MarshalStringArray(ageShrinkLabels);
            // Each label in ageShrinkLabels is matched by position with a value in ages; a null
            // ages array throws NullReferenceException inside MarshalInt64Array before any native
            // call.
            var agesArr = MarshalInt64Array(ages);
            var sizeShrinkLabelsArr = MarshalStringArray(sizeShrinkLabels);

            scatter_configure(
                dataDirAbsolutePath,
                accountName,
                tempDirPath,
                ageShrinkLabelsArr,
                agesArr,
                sizeShrinkLabelsArr,
                maxSize,
                maxMobileFileTransferSize,
                maxDownloadFileSize);

            // Each helper frees only its own block and strings, so the order of these three
            // releases does not matter.
            ReleaseManagedSideAllocatedStringArray(ageShrinkLabelsArr);
            ReleaseManagedSideAllocatedStringArray(sizeShrinkLabelsArr);
            ReleaseManagedSideAllocatedInt64Array(agesArr);
        }

        /// <summary>
        /// Marshals the paths into one array_t, asks the library, frees the block, and returns the
        /// library's answer unchanged.
        /// </summary>
        public static bool CheckIfExternallyModified(ICollection<string> contentFilePaths) {
            var filepathsArr = MarshalStringArray(contentFilePaths);
            var r = scatter_checkIfExternallyModified(filepathsArr);
            ReleaseManagedSideAllocatedStringArray(filepathsArr);
            return r;
        }

        /// <summary>
        /// The bool returned by scatter_shrink is discarded.
        /// </summary>
        public static void Shrink() {
            scatter_shrink();
        }

        /// <summary>
        /// Only the label's Path string crosses to native code; the bool result is discarded.
        /// </summary>
        public static void ShrinkLabel(DataLabel label) {
            scatter_shrinkLabel(label.Path);
        }

        /// <summary>
        /// Each read makes a native call; the value is not cached.
        /// </summary>
        public static long OverallSize => scatter_getOverallSize();

        /// <summary>
        /// The three lists are parallel, one entry per file to add; visibleFileName from each
        /// returned record becomes nameStart of the DataItem, and results keep the order the
        /// library returns.
        /// </summary>
        public static IList<DataItem> AddFiles(IList<string> tempFilePaths, IList<string> fileNames, IList<string> extensions) {
            var items = new List<DataItem>();

            var tempFilePathsArr = MarshalStringArray(tempFilePaths);
            var fileNamesArr = MarshalStringArray(fileNames);
            var extArr = MarshalStringArray(extensions);

            // The result is an array of fileinfo_t. UnmarshalFileInfoArray reads it and releases
            // it.
            var fileInfosArr = scatter_addFiles(tempFilePathsArr, fileNamesArr, extArr);

            // UnmarshalFileInfoArray has already released fileInfosArr when it returns, so only
            // the managed copies are used below.
            var fileInfos = UnmarshalFileInfoArray(fileInfosArr);

            foreach (var fileInfo in fileInfos) {
                items.Add(new DataItem(
                    fileId: fileInfo.fileId, 
                    absolutePath: fileInfo.contentFilePath,
                    nameStart: fileInfo.visibleFileName, 
                    extension: fileInfo.extension,
                    size: fileInfo.size, 
                    timestamp: fileInfo.timestamp, 
                    isPending: fileInfo.isPending));
            }

            // The input blocks are freed only after the native call and unmarshaling are done,
            // since scatter_addFiles reads them during the call.
            ReleaseManagedSideAllocatedStringArray(tempFilePathsArr);
            ReleaseManagedSideAllocatedStringArray(fileNamesArr);
            ReleaseManagedSideAllocatedStringArray(extArr);

            return items;
        }

        public static void RedateItem(DataItem item, long timestamp) {
            // The native call takes an array of IDs, so the single ID is wrapped in a one-element
            // array: count 1 and ptr to one string pointer.
            var fileIDArr = MarshalStringArray(new[] { item.FileId });
            scatter_redateFiles(fileIDArr, timestamp);
            ReleaseManagedSideAllocatedStringArray(fileIDArr);
        }

        public static void RenameItem(DataItem item, string newName, string extension) {
            // newName and extension are passed as given; the native parameter names mark them as
            // optional.
            scatter_renameFile(item.FileId, newName, extension);
        }

        public static void DeleteLabel(DataLabel label) {
            scatter_deleteLabel(label.Path);
        }

        public static void MoveLabel(DataLabel label, DataLabel destLabel) {
            scatter_moveLabel(label.Path, destLabel.Path);
        }

        public static void RenameLabel(DataLabel label, string newName) {
            scatter_renameLabel(label.Path, newName);
        }

        public static void CreateLabels(IEnumerable<DataLabel> labels) {
            // MarshalStringArray needs an ICollection for Count, so the projected paths are
            // materialized with ToList.
            var labelsArr = MarshalStringArray(labels.Select(l => l.Path).ToList());

            scatter_createLabels(labelsArr);

            ReleaseManagedSideAllocatedStringArray(labelsArr);
        }

        /// <summary>
        /// items and itemLabels pair up by index: items [A, B] with itemLabels [[x], []] builds an
        /// ID array of count 2 and a nested array of count 2 whose inner arrays have counts 1 and
        /// 0.
        /// </summary>
        public static void SetLabels(IList<DataItem> items, IList<IList<DataLabel>> itemLabels) {
            var idsArr = MarshalStringArray(items.Select(i => i.FileId).ToList());
            // The double ToList produces the List of Lists that MarshalStringArrayArray requires.
            var labelsArr = MarshalStringArrayArray(itemLabels.Select(l => l.Select(i => i.Path).ToList()).ToList());

            scatter_setFilesLabels(idsArr, labelsArr);

            // The nested release frees each inner array's strings and block before the outer
            // block; the ID array is independent.
            ReleaseManagedSideAllocatedStringArrayArray(labelsArr);
            ReleaseManagedSideAllocatedStringArray(idsArr);
        }

        /// <summary>
        /// Adds the same label to every listed file in one native call.
        /// </summary>
        public static void AddLabel(ICollection<string> fileIDs, DataLabel label) {
            var fileIDsArr = MarshalStringArray(fileIDs);

            scatter_addLabel(fileIDsArr, label.Path);

            ReleaseManagedSideAllocatedStringArray(fileIDsArr);
        }

        public static void RemoveLabel(ICollection<string> fileIDs, DataLabel label) {
            var fileIDsArr = MarshalStringArray(fileIDs);

            scatter_removeLabel(fileIDsArr, label.Path);

            ReleaseManagedSideAllocatedStringArray(fileIDsArr);
        }

        public static void ForceDownload(DataItem item) {
            var fileIDArr = MarshalStringArray(new[] { item.FileId });
            // The string array returned by the library is released right away without being read.
            releaseStringArray(scatter_forceDownload(fileIDArr));
            ReleaseManagedSideAllocatedStringArray(fileIDArr);
        }

        public static string[] ContinueSync() {
            var arr = scatter_continueSync();
            // UnmarshalStringArray copies the strings and releases arr, so only the managed array
            // is returned.
            return UnmarshalStringArray(arr);
        }

        /// <summary>
        /// Queries the library on every read.
        /// </summary>
        public static bool IsSyncingPendingFiles => scatter_isSyncingPendingFiles();

        public static DataItem GetContentItem(string fileId) {
            var fit = scatter_getContentFileInfo(fileId);
            // release is true because this record came back on its own rather than inside an
            // array, so its strings are freed here after copying.
            var fi = UnmarshalFileInfo(fit, release: true);

            return new DataItem(fileId: fi.fileId, 
                absolutePath: fi.contentFilePath, 
                nameStart: fi.visibleFileName,
                extension: fi.extension,
                size: fi.size,
                timestamp: fi.timestamp,
                isPending: fi.isPending);
        }

        public static IList<DataItem> ListContentItems(string label, string searchPattern) {
            var items = new List<DataItem>();
            // At most 5000 matching items are returned; any beyond that cap are not fetched.
            var arr = scatter_listAllContentFilesMatching(label, searchPattern, 5000);
            var fileInfos = UnmarshalFileInfoArray(arr);
            foreach (var fileInfo in fileInfos) {
                items.Add(new DataItem(
                    fileId: fileInfo.fileId, 
                    absolutePath: fileInfo.contentFilePath,
                    nameStart: fileInfo.visibleFileName, 
                    extension: fileInfo.extension,
                    size: fileInfo.size, 
                    timestamp: fileInfo.timestamp, 
                    isPending: fileInfo.isPending));
            }
            return items;
        }

        public static IList<DataLabel> GetAllUserLabels() {
            var arr = scatter_getAllLabels();
            var strs = UnmarshalStringArray(arr);
            var result = new List<DataLabel>();
            foreach (var str in strs) {
                // Each returned path string is turned into a DataLabel through DataLabel.Create.
                result.Add(DataLabel.Create(str));
            }
            return result;
        }

        /// <summary>
        /// Reads count pointers spaced IntPtr.Size apart, copies each UTF-8 string, then returns
        /// the whole array to the library; arr must not be touched afterwards, and a count of 0
        /// yields an empty array that is still released.
        /// </summary>
        private static string[] UnmarshalStringArray(array_t arr) {
            string[] result = new string[arr.count];

            var iPtr = arr.ptr;

            for (int i = 0; i < arr.count; ++i) {
                IntPtr cStringPtr = Marshal.ReadIntPtr(iPtr);
                result[i] = Utf8NativeUtils.FromUtf8StringPtr(cStringPtr);
                iPtr += IntPtr.Size;
            }

            releaseStringArray(arr);

            return result;
        }

        /// <summary>
        /// Allocates count times IntPtr.Size bytes and stores one freshly allocated UTF-8 pointer
        /// per string; for 3 strings on a 64-bit process that is 24 bytes at offsets 0, 8 and 16.
        /// The caller owns the block and every string and frees them with
        /// ReleaseManagedSideAllocatedStringArray.
        /// </summary>
        private static array_t MarshalStringArray(ICollection<string> arr) {
            array_t result = default(array_t);

            result.count = arr.Count;

            var iPtr = AllocUtils.Alloc(IntPtr.Size * arr.Count);

            result.ptr = iPtr;

            // foreach is used because an ICollection cannot be indexed; entries keep the
            // collection's enumeration order.
            foreach (var s in arr) {
                Marshal.WriteIntPtr(iPtr, Utf8NativeUtils.ToUtf8StringPtr(s));
                iPtr += IntPtr.Size;
            }

            return result;
        }

        /// <summary>
        /// The outer block holds one array_t header per inner list; unsafe is needed for sizeof on
        /// the struct, which on a 64-bit process is 16 bytes (4 for count, 4 of padding, 8 for
        /// ptr), so two lists take 32 bytes.
        /// </summary>
        private static unsafe array_t MarshalStringArrayArray(List<List<string>> arr) {
            array_t result = default(array_t);

            result.count = arr.Count;

            var iPtr = AllocUtils.Alloc(sizeof(array_t) * arr.Count);

            result.ptr = iPtr;

            foreach (var l in arr) {
                // Copies the inner header by value into the outer block; the inner pointer block
                // and strings it refers to are freed later by
                // ReleaseManagedSideAllocatedStringArrayArray.
                Marshal.StructureToPtr(MarshalStringArray(l), iPtr, true);
                iPtr += sizeof(array_t);
            }

            return result;
        }

        /// <summary>
        /// Reads each inner header back from the outer block, frees its strings and block, then
        /// frees the outer block last so the headers are still readable during the loop.
        /// </summary>
        private static unsafe void ReleaseManagedSideAllocatedStringArrayArray(array_t arr) {
            var iPtr = arr.ptr;

            for (int i = 0; i < arr.count; ++i) {
                ReleaseManagedSideAllocatedStringArray((array_t)Marshal.PtrToStructure(iPtr, typeof(array_t)));
                iPtr += sizeof(array_t);
            }

            AllocUtils.Free(arr.ptr);
        }

        /// <summary>
        /// Mirrors MarshalStringArray: frees each string through Utf8NativeUtils and then the
        /// pointer block through AllocUtils; arrays that came from the library go to
        /// releaseStringArray instead.
        /// </summary>
        private static void ReleaseManagedSideAllocatedStringArray(array_t arr) {
            var iPtr = arr.ptr;
            
            for (int i = 0; i < arr.count; ++i) {
                Utf8NativeUtils.ReleaseUtf8StringPtr(Marshal.ReadIntPtr(iPtr));
                iPtr += IntPtr.Size;
            }

            AllocUtils.Free(arr.ptr);
        }

        /// <summary>
        /// Packs the values as consecutive 8-byte integers; two values take 16 bytes at offsets 0
        /// and 8.
        /// </summary>
        private static array_t MarshalInt64Array(long[] arr) {
            array_t result = default(array_t);

            result.count = arr.Length;

            var iPtr = AllocUtils.Alloc(sizeof(Int64) * arr.Length);

            result.ptr = iPtr;

            for (int i = 0; i < arr.Length; ++i) {
                Marshal.WriteInt64(iPtr, arr[i]);
                iPtr += sizeof(Int64);
            }

            return result;
        }

        /// <summary>
        /// An int64 array has no per-element allocations, so freeing the single block is enough.
        /// </summary>
        private static void ReleaseManagedSideAllocatedInt64Array(array_t arr) {
            AllocUtils.Free(arr.ptr);
        }

        /// <summary>
        /// Steps through records by the marshaled size of fileinfo_t, copying each without
        /// releasing it, then hands the whole array to releaseFileInfoArray once every record has
        /// been copied.
        /// </summary>
        private static FileInfo[] UnmarshalFileInfoArray(array_t arr) {
            FileInfo[] result = new FileInfo[arr.count];

            var iPtr = arr.ptr;

            for (int i = 0; i < arr.count; ++i) {
                fileinfo_t f = (fileinfo_t)Marshal.PtrToStructure(iPtr, typeof(fileinfo_t));
                result[i] = UnmarshalFileInfo(f, release: false);

                iPtr += Marshal.SizeOf(typeof(fileinfo_t));
            }

            releaseFileInfoArray(arr);

            return result;
        }

        /// <summary>
        /// Copies the four strings and the scalars into a FileInfo, turning a nonzero isPending
        /// byte into true; release frees the native record only when the caller owns it as a
        /// standalone return value.
        /// </summary>
        private static FileInfo UnmarshalFileInfo(fileinfo_t fit, bool release) {
            FileInfo result = new FileInfo();
            result.fileId = Utf8NativeUtils.FromUtf8StringPtr(fit.fileId);
            result.contentFilePath = Utf8NativeUtils.FromUtf8StringPtr(fit.contentFilePath);
            result.visibleFileName = Utf8NativeUtils.FromUtf8StringPtr(fit.visibleFileName);
            result.extension = Utf8NativeUtils.FromUtf8StringPtr(fit.extension);
            result.isPending = fit.isPending != 0;
            result.size = fit.size;
            result.timestamp = fit.timestamp;

            if (release) {
                releaseFileInfo(fit);
            }

            return result;
        }

    }

    /// <summary>
    /// Custom marshaler named by string in MarshalType attributes; on the way in it allocates a
    /// UTF-8 copy of the string and frees that copy in CleanUpNativeData once the call returns.
    /// </summary>
    public class Utf8Marshaler : ICustomMarshaler {
        private static Utf8Marshaler staticInstance;

        public virtual IntPtr MarshalManagedToNative(object managedObj) {
            if (!(managedObj is string)) {
                throw new MarshalDirectiveException("UTF8Marshaler must be used on a string.");
            }
            return Utf8NativeUtils.ToUtf8StringPtr((string)managedObj);
        }

        public virtual object MarshalNativeToManaged(IntPtr pNativeData) {
            return Utf8NativeUtils.FromUtf8StringPtr(pNativeData);
        }

        public virtual void CleanUpNativeData(IntPtr pNativeData) {
            Utf8NativeUtils.ReleaseUtf8StringPtr(pNativeData);
        }

        public void CleanUpManagedData(object managedObj) {
        }

        /// <summary>
        /// -1 tells the runtime this marshaler does not handle value types.
        /// </summary>
        public int GetNativeDataSize() => -1;

        /// <summary>
        /// The cookie is ignored; one instance is created on first call and returned on every later
        /// call.
        /// </summary>
        public static ICustomMarshaler GetInstance(string cookie) {
            if (staticInstance == null) {
                return (staticInstance = new Utf8Marshaler());
            }
            return staticInstance;
        }
    }
}
