/*
 * Converts a TreeViewItem into a left margin that grows with its nesting depth, so that the bound
 * element indents items by level.
 */
namespace Windows7Theme
{
   using System;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Data;

   public class Windows7ThemeTreeViewItemDepthConverter : IValueConverter
   {
      /// <summary>
      /// Indent per nesting level; left unset it is 0, which gives no indentation.
      /// </summary>
      public double Length
      {
         get;
         set;
      }

      public object Convert(object value,
                                    Type targetType,
                                    object parameter,
                                    System.Globalization.CultureInfo culture)
      {
         var item = value as TreeViewItem;
         // Values that are not TreeViewItems get a zero margin instead of an error.
         if (item == null)
         {
            return new Thickness(0);
         }

         // Only the left side is set; for example, a Length of 19 at depth 2 gives a left margin
         // of 38.
         return new Thickness(Length * item.GetDepth(), 0.0, 0.0, 0.0);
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
