namespace Drarovia.Scatter
{
   using System;
   using System.Runtime.ExceptionServices;
   using System.Runtime.InteropServices;

   public static class AllocUtils
   {
      private const bool DEBUG = false;

      /// <summary>
      /// Unmanaged memory from AllocHGlobal is not collected; every pointer must be released once
      /// with Free.
      /// </summary>
      public static IntPtr Alloc(int byteCount)
      {
         var result = Marshal.AllocHGlobal(byteCount);
         

         return result;
      }

      public static void Free(IntPtr ptr)
      {        
         Marshal.FreeHGlobal(ptr);
      }
   }

}
