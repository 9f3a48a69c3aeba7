/*
 * WPF tab control subclass that carries one extra UIElement, ButtonsBar, for a bar of buttons; the
 * property's getter and setter keep it in a private field.
 */
using System.Windows;
using Microsoft.Win32;

namespace Drarovia.Scatter
{
    /// <summary>
    /// Tab control with an additional buttons bar element
    /// </summary>
    public class TabControl : System.Windows.Controls.TabControl
    {
        public static DependencyProperty ButtonsBarProperty = DependencyProperty.Register(
            "ButtonsBar", 
            typeof(UIElement), 
            typeof(TabControl));

        private UIElement buttonsBar;
        public UIElement ButtonsBar
        {
            get { return buttonsBar; }
            set { buttonsBar = value; }
        }
    }
}
