/*
 * Turns a device-pixel amount given in the binding parameter into device-independent units for the
 * current display scale. The bound value is ignored.
 */
namespace Windows7Theme
{
   using System;
   using System.Windows.Data;
   using System.Windows.Interop;
   using System.Windows.Media;

   public class Windows7ThemeDevicePixelsConverter : IValueConverter
   {
      public object Convert(object value,
                                    Type targetType,
                                    object parameter,
                                    System.Globalization.CultureInfo culture)
      {
         Matrix matrix;
         // A temporary window source is created and disposed on each call, only to read the device
         // transform.
         using (var source = new HwndSource(new HwndSourceParameters()))
         {
            matrix = source.CompositionTarget.TransformToDevice;
         }

         // For example, parameter "1" at 150% scaling (M11 = 1.5) gives about 0.667. The parameter
         // must parse in the invariant culture, and a null parameter makes double.Parse throw.
         return double.Parse(parameter as string, System.Globalization.CultureInfo.InvariantCulture) / matrix.M11;
      }

      public object ConvertBack(object value,
                                Type targetType,
                                object parameter,
                                System.Globalization.CultureInfo culture)
      {
         // One-way only; converting back throws.
         throw new NotImplementedException();
      }
   }
}
