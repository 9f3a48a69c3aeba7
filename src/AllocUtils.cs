/*
 * Thin wrappers that allocate unmanaged global heap memory and release it; each pointer from Alloc
 * goes to Free once.
 */
namespace Drarovia.Scatter
{
   using System;
   using System.Runtime.InteropServices;

   public static class AllocUtils
   {
      public static IntPtr Alloc(int byteCount)
      {
         return Marshal.AllocHGlobal(byteCount);
      }

      public static void Free(IntPtr ptr)
      {        
         Marshal.FreeHGlobal(ptr);
      }
   }

}
