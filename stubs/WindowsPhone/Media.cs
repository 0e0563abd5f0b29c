// Stand-in for the Windows Phone 7.1 runtime (System.Windows.Media and .Imaging): a plain
// replacement with only the types and members that the built code calls, so that it runs off the
// phone; photos are decoded and encoded for real through SkiaSharp.
using System.IO;
using SkiaSharp;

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
    /// A decoded image; the stand-in decodes and encodes with SkiaSharp.
    /// </summary>
    public class BitmapSource : DependencyObject
    {
        internal SKBitmap Bitmap { get; set; }

        public int PixelWidth
        {
            get { return Bitmap == null ? 0 : Bitmap.Width; }
        }

        public int PixelHeight
        {
            get { return Bitmap == null ? 0 : Bitmap.Height; }
        }

        /// <summary>
        /// Decodes the image (JPEG, PNG, ...) that the stream holds.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            Bitmap = SKBitmap.Decode(streamSource);
        }
    }

    /// <summary>
    /// An image read from a URI or a stream.
    /// </summary>
    public class BitmapImage : BitmapSource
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

    /// <summary>
    /// An image whose pixels can be written, made from another.
    /// </summary>
    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            Bitmap = source.Bitmap.Copy();
        }
    }

    public static class Extensions
    {
        /// <summary>
        /// Writes the bitmap to the stream as a JPEG of the target size at the quality (0-100);
        /// the phone does not use the orientation.
        /// </summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            using (SKBitmap scaled = bitmap.Bitmap.Resize(new SKImageInfo(targetWidth, targetHeight), new SKSamplingOptions(SKFilterMode.Linear)))
            using (SKData jpeg = scaled.Encode(SKEncodedImageFormat.Jpeg, quality))
            {
                jpeg.SaveTo(targetStream);
            }
        }
    }
}
