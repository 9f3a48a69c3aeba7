/*
 * Walks up the visual tree starting at the given object itself and returns the first object of
 * type T. It returns null at the tree root, or at any object that is not a Visual, since GetParent
 * is never reached for such an object.
 */
using System.Windows;
using System.Windows.Media;

namespace Drarovia.Scatter
{
    public static class ControlExtensions
    {
        public static T FindAncestor<T>(this DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                if (!(current is Visual))
                {
                    return null;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }
    }
}
