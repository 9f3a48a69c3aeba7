using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Drarovia.Scatter
{
    public static class ResourceExtensions
    {
        /// <summary>
        /// An image compiled into this assembly as a WPF resource under resources/.
        /// </summary>
        public static ImageSource GetIconResource(string name)
        {
            return new BitmapImage(new Uri("pack://application:,,,/Scatter;component/resources/" + name, UriKind.Absolute));
        }
    }
}
