/*
 * Minimal local checks on sign-up input, applied before anything is sent to the service.
 */
namespace Drarovia.Scatter
{
   public static class CredentialsPolicy
   {
      public static bool IsAcceptableEmail(string email)
      {
         if (email == null
             || email.Length < 5
             || !email.Contains("@")
             || !email.Contains("."))
         {
            return false;
         }

         return true;
      }

      public static bool IsAcceptablePassword(string password)
      {
         if (password == null || password.Length < 5)
         {
            return false;
         }

         return true;
      }
   }
}
