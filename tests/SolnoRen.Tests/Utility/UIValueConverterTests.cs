/*
 * Checks UIValueConverter, which picks a UI value for a bound value by the family named in the
 * converter parameter: margins, visibilities, status text and icons. Each test calls the converter
 * through IValueConverter, as a binding would.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using SolnoRen.Utility;
using Xunit;

namespace SolnoRen.Tests.Utility
{
    public class UIValueConverterTests
    {
        private static object Convert(object value, string parameter)
        {
            IValueConverter converter = new UIValueConverter();
            return converter.Convert(value, typeof(object), parameter, CultureInfo.CurrentCulture);
        }

        [Fact]
        public void AlignmentIndentsSentMessages()
        {
            // A sent message is indented 110 on the left and a received one only 10, with 10 above
            // and below either.
            Assert.Equal(new Thickness(110, 10, 0, 10), Convert("sent", "MessageTypeAlignment"));
            Assert.Equal(new Thickness(10, 10, 0, 10), Convert("Received", "MessageTypeAlignment"));
        }

        [Fact]
        public void VisibilityFamiliesFollowTheirValue()
        {
            // The received flag hides for Sent but shows for null, an image/jpeg mime type hides
            // the BinaryMimeTypeOff element, and a paw value shows TigerPawsOn.
            Assert.Equal(Visibility.Collapsed, Convert("Sent", "ReceivedMessageFlag"));
            Assert.Equal(Visibility.Visible, Convert(null, "ReceivedMessageFlag"));
            Assert.Equal(Visibility.Visible, Convert("New", "ReceivedMessageStatus"));
            Assert.Equal(Visibility.Collapsed, Convert("image/jpeg", "BinaryMimeTypeOff"));
            Assert.Equal(Visibility.Visible, Convert("TigerPawsImageSource_paw1", "TigerPawsOn"));
            Assert.Equal(Visibility.Collapsed, Convert("0", "SentPhoto"));
        }

        [Fact]
        public void BinaryStatusGivesItsText()
        {
            Assert.Equal("Hold down icon to view image", Convert("Ready", "BinaryStatus"));
            Assert.Equal("Press the icon to retrieve image", Convert(null, "BinaryStatus"));
        }

        [Fact]
        public void ImageFamiliesGiveTheirIcon()
        {
            // The part after the underscore names the paw image, so paw2 gives /Images/paw2.png. A
            // status without an icon still returns a BitmapImage, but with no source.
            Assert.Equal("/Images/paw2.png", ((BitmapImage)Convert("TigerPawsImageSource_paw2", "TigerPawsImageSource")).UriSource.OriginalString);
            Assert.Equal("/Images/StatusIcons/read_28.png", ((BitmapImage)Convert("Read", "MessageStatusIcon")).UriSource.OriginalString);
            Assert.Null(((BitmapImage)Convert("Pending", "MessageStatusIcon")).UriSource);
            Assert.Null(((BitmapImage)Convert("New", "SentMessageStatus")).UriSource);
        }

        [Fact]
        public void UnknownParameterGivesAPlainObject()
        {
            // An unknown parameter gives a bare object, not null or an exception.
            Assert.Equal(typeof(object), Convert("Sent", "Nothing").GetType());
        }
    }
}
