/*
 * Computes how deeply a TreeViewItem is nested by walking up the visual tree past non-item
 * elements; a top-level item has depth 0.
 */
namespace Windows7Theme
{
   using System.Windows.Controls;
   using System.Windows.Media;

   public static class TreeViewItemExtensions
   {
      public static int GetDepth(this TreeViewItem item)
      {
         TreeViewItem parent;
         // The loop body returns on its first pass, so it acts as an if; recursion adds one per
         // ancestor item, so a child of a top-level item gets 1.
         while ((parent = GetParent(item)) != null)
         {
            return GetDepth(parent) + 1;
         }

         return 0;
      }

      private static TreeViewItem GetParent(TreeViewItem item)
      {
         var parent = VisualTreeHelper.GetParent(item);

         // Skips intermediate visuals such as panels and presenters; reaching the TreeView yields
         // null through "as", which ends the recursion.
         while (parent != null && !(parent is TreeViewItem || parent is TreeView))
         {
            parent = VisualTreeHelper.GetParent(parent);
         }

         return parent as TreeViewItem;
      }
   }
}
