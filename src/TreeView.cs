/*
 * Tree view that raises a bubbling DragStart routed event when the left button is pressed on it
 * and the mouse then moves past the system drag distance.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Drarovia.Scatter
{
    public class TreeView : System.Windows.Controls.TreeView
    {
        public TreeView()
        {
            this.PreviewMouseLeftButtonDown += TreeView_PreviewMouseLeftButtonDown;
            this.PreviewMouseMove += TreeView_PreviewMouseMove;
        }

        public static RoutedEvent DragStartEvent =
            EventManager.RegisterRoutedEvent("DragStart", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TreeView));

        public event RoutedEventHandler DragStart
        {
            add { AddHandler(DragStartEvent, value); }
            remove { RemoveHandler(DragStartEvent, value); }
        }

        /// <summary>
        /// Press position relative to the window; the default (0,0) means no press is pending.
        /// </summary>
        Point startPoint;

        void TreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            startPoint = e.GetPosition(null);
        }

        void TreeView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A press made exactly at (0,0) is therefore ignored as well.
            if (startPoint == default(Point))
                return;

            Point point = e.GetPosition(null);
            Vector v = startPoint - point;

            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            if ((Math.Abs(v.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(v.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                RoutedEventArgs args = new RoutedEventArgs(DragStartEvent);
                // Source is the element under the mouse, so handlers can tell which item was
                // dragged.
                args.Source = e.OriginalSource;
                this.RaiseEvent(args);
                // The reset means one press raises DragStart at most once.
                startPoint = default(Point);
            }
        }
    }
}
