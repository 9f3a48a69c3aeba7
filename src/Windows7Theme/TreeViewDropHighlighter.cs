/*
 * Marks which TreeViewItem a drag is over through IsPossibleDropTarget, a read-only attached
 * property that styles can bind to. Class handlers on every TreeViewItem record that item, and
 * whether the drop is allowed, in two static fields. Invalidating the property then makes its
 * coerce callback recompute the value, which is true only for that one item. Leave and drop events
 * clear the flag, so no item stays highlighted.
 */
using System.Windows;
using System.Windows.Controls;

namespace Windows7Theme
{
    public static class TreeViewDropHighlighter
    {
        private static TreeViewItem _currentItem;
        private static bool _dropPossible;

        private static readonly DependencyPropertyKey IsPossibleDropTargetKey = DependencyProperty.RegisterAttachedReadOnly(
           "IsPossibleDropTarget", typeof(bool), typeof(TreeViewDropHighlighter),
           new FrameworkPropertyMetadata(null, CalculateIsPossibleDropTarget));
        public static readonly DependencyProperty IsPossibleDropTargetProperty = IsPossibleDropTargetKey.DependencyProperty;

        public static bool GetIsPossibleDropTarget(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsPossibleDropTargetProperty);
        }

        /// <summary>
        /// This coerce callback ignores the incoming value and derives the result from the static
        /// fields alone.
        /// </summary>
        private static object CalculateIsPossibleDropTarget(DependencyObject item, object value)
        {
            if ((item == _currentItem) && _dropPossible)
            {
                return (true);
            }

            return (false);
        }

        static TreeViewDropHighlighter()
        {
            // Passing true makes the handlers run even after another handler has marked the event
            // handled.
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.PreviewDragEnterEvent, new DragEventHandler(OnDragEvent), true);
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.PreviewDragOverEvent, new DragEventHandler(OnDragEvent), true);
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.PreviewDragLeaveEvent, new DragEventHandler(OnDragLeaveEvent), true);
            EventManager.RegisterClassHandler(typeof(TreeViewItem), UIElement.PreviewDropEvent, new DragEventHandler(OnDragLeaveEvent), true);
        }

        private static void OnDragEvent(object sender, DragEventArgs args)
        {
            lock (IsPossibleDropTargetProperty)
            {
                _dropPossible = false;

                if (_currentItem != null)
                {
                    // The field is cleared before invalidating, so the coerce callback returns
                    // false for the old item.
                    var item = _currentItem;
                    _currentItem = null;
                    item.InvalidateProperty(IsPossibleDropTargetProperty);
                }

                if (args.Effects != DragDropEffects.None)
                {
                    _dropPossible = true;
                }

                // Preview events tunnel from the outermost item inward, so this runs once for each
                // ancestor item and the highlight ends on the innermost one.
                TreeViewItem item2 = (sender as TreeViewItem);
                if (item2 != null)
                {
                    _currentItem = item2;
                    _currentItem.InvalidateProperty(IsPossibleDropTargetProperty);

                }
            }
        }

        private static void OnDragLeaveEvent(object sender, DragEventArgs args)
        {
            lock (IsPossibleDropTargetProperty)
            {
                _dropPossible = false;

                if (_currentItem != null)
                {
                    TreeViewItem item = _currentItem;
                    _currentItem = null;
                    item.InvalidateProperty(IsPossibleDropTargetProperty);
                }

                // Because _dropPossible is false, the sender is recorded but its property still
                // coerces to false.
                var item2 = sender as TreeViewItem;
                if (item2 != null)
                {
                    _currentItem = item2;
                    item2.InvalidateProperty(IsPossibleDropTargetProperty);
                }
            }
        }
    }
}
