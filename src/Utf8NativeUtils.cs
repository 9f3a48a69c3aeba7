/*
 * Converts between managed strings and zero-terminated UTF-8 buffers obtained from
 * AllocUtils.Alloc; ReleaseUtf8StringPtr passes them to AllocUtils.Free.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Drarovia.Scatter
{
	public static class Utf8NativeUtils
	{
		public static nint ToUtf8StringPtr(string s)
		{
			if (s == null)
			{
				return System.IntPtr.Zero;
			}

			// One extra byte holds the terminator; the new array is zero-filled, so its last byte
			// stays 0.
			var length = Encoding.UTF8.GetByteCount(s) + 1;
			var data = new byte[length];
			Encoding.UTF8.GetBytes(s, 0, s.Length, data, 0);

			var pNativeData = AllocUtils.Alloc(length);
			Marshal.Copy(data, 0, pNativeData, length);
			return pNativeData;
		}

		public static unsafe string FromUtf8StringPtr(nint pNativeData)
		{
			// Find terminating null character.
			byte* walk = (byte*) pNativeData;
			while (*walk != 0)
				walk++;

			// The length excludes the terminator, e.g. "hé" is 3 bytes.
			var length = (int) (walk - (byte*) pNativeData);

			return new string((sbyte*) pNativeData, 0, length, Encoding.UTF8);
		}

		public static void ReleaseUtf8StringPtr(nint pNativeData)
		{
			AllocUtils.Free(pNativeData);
		}
	}
}
