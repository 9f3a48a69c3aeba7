/*
 * Holds a read-only description of one linked device and turns its flags into display text and an
 * icon for UI binding. All values come from the constructor, and nothing in the class changes them
 * afterwards.
 */
namespace Drarovia.Scatter
{
   using System.Windows.Media;

   public class Connection
   {
      /// <summary>
      /// Filled from the connectionID constructor argument and exposed as Identity.
      /// </summary>
      private readonly string identity;
      private readonly string deviceName;
      private readonly string osName;
      private readonly bool isMobile;
      private readonly bool isInternet;
      private bool isWorkstation;

      public Connection(string connectionID, string deviceName, string osName,
                         bool isMobile, bool isInternet, bool isWorkstation)
      {
         this.isWorkstation = isWorkstation;
         this.identity = connectionID;
         this.deviceName = deviceName;
         this.osName = osName;
         this.isMobile = isMobile;
         this.isInternet = isInternet;
      }

      public bool IsWorkstation
      {
         get
         {
            return this.isWorkstation;
         }
      }

      public string ConnectionDescription
      {
         get
         {
            // Mobile is tested first, so a connection flagged both mobile and internet reads
            // "Mobile internet"; with neither flag it reads "Local network".
            if (isMobile)
            {
               return "Mobile internet";
            }

            if (isInternet)
            {
               return "Internet";
            }

            return "Local network";
         }
      }

      public bool IsInternet
      {
         get
         {
            return isInternet;
         }
      }

      public bool IsMobile
      {
         get
         {
            return isMobile;
         }
      }

      public string Identity
      {
         get
         {
            return identity;
         }
      }

      public ImageSource DeviceIconSource
      {
         get
         {
            // Workstations get the laptop icon, and every other device gets the mobile icon; the
            // resource is looked up on each read.
            if (IsWorkstation)
            {
               return ResourceExtensions.GetIconResource("device_laptop.png");
            }
            else
            {
               return ResourceExtensions.GetIconResource("device_mobile.png");
            }
         }
      }

      public string DeviceName
      {
         get
         {
            return this.deviceName;
         }
      }

      public string OsName
      {
         get
         {
            return this.osName;
         }
      }

      /// <summary>
      /// String concatenation treats null as empty, so a null device name with OS "Android" gives "
      /// Android".
      /// </summary>
      public override string ToString()
      {
         return this.deviceName + " " + this.osName;
      }
   }
}
