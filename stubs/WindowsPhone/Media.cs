// Stand-in for the Windows Phone 7.1 runtime (System.Windows.Media and .Imaging): a plain
// replacement with only the types and members that the built code calls, so that it runs off the
// phone.
namespace System.Windows.Media
{
    /// <summary>
    /// An ARGB colour.
    /// </summary>
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        /// <summary>
        /// The "#AARRGGBB" form, for example "#FFFFFFFF" for opaque white.
        /// </summary>
        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class VisualTreeHelper
    {
        /// <summary>
        /// The element's parent, or null at the top of the tree.
        /// </summary>
        public static DependencyObject GetParent(DependencyObject reference)
        {
            FrameworkElement element = reference as FrameworkElement;
            return element == null ? null : element.Parent;
        }
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>
    /// An image read from a URI.
    /// </summary>
    public class BitmapImage : DependencyObject
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }
}
