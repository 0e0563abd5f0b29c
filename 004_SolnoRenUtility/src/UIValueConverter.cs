/*
 * Turns bound message fields into UI values chosen by the converter parameter: margins, Visibility
 * values, status text and BitmapImage sources. Convert switches on the parameter's text, then
 * tests the bound value's text, and falls back to a default for null or unmatched values. Several
 * parameters come in pairs whose results are always opposite for the same value. Conversion runs
 * one way only.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace SolnoRen.Utility
{
    public class UIValueConverter : IValueConverter
    {
        /// <summary>
        /// These strings are the parameters Convert recognizes, matched exactly with case; any
        /// other parameter returns the placeholder object built in Convert.
        /// </summary>
        private const string MESSAGETYPEALIGNMENT = "MessageTypeAlignment";
        private const string RECEIVEDMESSAGEFLAG = "ReceivedMessageFlag";
        private const string RECEIVEDMESSAGESTATUS = "ReceivedMessageStatus";
        private const string SENTMESSAGEFLAG = "SentMessageFlag";
        private const string SENTMESSAGESTATUS = "SentMessageStatus";
        private const string MESSAGESTATUSICON = "MessageStatusIcon";
        private const string BINARYMIMETYPEON = "BinaryMimeTypeOn";
        private const string BINARYMIMETYPEOFF = "BinaryMimeTypeOff";
        private const string BINARYSTATUS = "BinaryStatus";
        private const string TIGERPAWSON = "TigerPawsOn";
        private const string TIGERPAWSOFF = "TigerPawsOff";
        private const string TIGERPAWSIMAGESOURCE = "TigerPawsImageSource";
        private const string TEMPLATETYPE_RECEIVEDTEXT = "ReceivedText";
        private const string TEMPLATETYPE_RECEIVEDPHOTO = "ReceivedPhoto";
        private const string TEMPLATETYPE_SENTTEXT = "SentText";
        private const string TEMPLATETYPE_SENTPHOTO = "SentPhoto";

        /// <summary>
        /// This is an explicit interface implementation, so it is reached through IValueConverter,
        /// as bindings do; targetType and culture are not used.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A plain object is returned when the parameter is null or matches no case.
            object returnValue = new object();
            if (parameter != null)
            {
                string parameterString = parameter.ToString();
                Visibility returnVisibility = Visibility.Collapsed;
                // Reset on every call; the icon cases leave it empty for statuses that have no
                // icon.
                string imageSource = "";
                switch (parameterString)
                {
                    case MESSAGETYPEALIGNMENT:
                        // Received messages get a left margin of 10 and sent ones 110, with top
                        // and bottom 10 and right 0.
                        Thickness returnMargin = new Thickness(10, 10, 0, 10);
                        // ToUpper makes the test case-insensitive, so "sent" and "Sent" both shift
                        // the margin.
                        if (value != null && value.ToString().ToUpper() == "SENT")
                        {
                            returnMargin = new Thickness(110, 10, 0, 10);
                        }
                        returnValue = returnMargin;
                        break;
                    case RECEIVEDMESSAGESTATUS:
                        returnVisibility = Visibility.Collapsed;
                        // Only a value reading "new", in any case, shows the indicator.
                        if (value != null && value.ToString().ToUpper() == "NEW")
                        {
                            returnVisibility = Visibility.Visible;
                        }
                        returnValue = returnVisibility;
                        break;
                    case RECEIVEDMESSAGEFLAG:
                        // Mirrors SentMessageFlag, so for any value exactly one of the two is
                        // visible, and null counts as received.
                        returnVisibility = Visibility.Visible;
                        if (value != null && value.ToString().ToUpper() == "SENT")
                        {
                            returnVisibility = Visibility.Collapsed;
                        }
                        returnValue = returnVisibility;
                        break;
                    case SENTMESSAGEFLAG:
                        returnVisibility = Visibility.Collapsed;
                        if (value != null && value.ToString().ToUpper() == "SENT")
                        {
                            returnVisibility = Visibility.Visible;
                        }
                        returnValue = returnVisibility;
                        break;
                    case BINARYMIMETYPEON:
                        returnVisibility = Visibility.Collapsed;
                        // Any non-empty text counts as a MIME type here; BinaryMimeTypeOff below
                        // gives the opposite result.
                        if (value != null && !string.IsNullOrEmpty(value.ToString()))
                        {
                            returnVisibility = Visibility.Visible;
                        }
                        returnValue = returnVisibility;
                        break;
                    case BINARYMIMETYPEOFF:
                        returnVisibility = Visibility.Visible;
                        if (value != null && !string.IsNullOrEmpty(value.ToString()))
                        {
                            returnVisibility = Visibility.Collapsed;
                        }
                        returnValue = returnVisibility;
                        break;
                    // Returns text rather than a Visibility, so it suits a text binding.
                    case BINARYSTATUS:
                        // Status matching is case-sensitive, unlike the cases above; null or any
                        // other status keeps this prompt.
                        returnValue = "Press the icon to retrieve image";
                        if (value != null)
                        {
                            switch (value.ToString())
                            {
                                case "Processing":
                                    returnValue = "Image will be available shortly";
                                    break;
                                case "Ready":
                                    returnValue = "Hold down icon to view image";
                                    break;
                                case "Expired":
                                    returnValue = "Image has expired";
                                    break;
                            }
                        }
                        break;
                    case TIGERPAWSOFF:
                        returnVisibility = Visibility.Visible;
                        if (value != null && !string.IsNullOrEmpty(value.ToString()))
                        {
                            // The prefix test is case-sensitive; a value with the prefix hides
                            // this element while TigerPawsOn shows its own.
                            if (value.ToString().StartsWith("TigerPawsImageSource_"))
                            {
                                returnVisibility = Visibility.Collapsed;
                            }
                        }
                        returnValue = returnVisibility;
                        break;
                    case TIGERPAWSON:
                        returnVisibility = Visibility.Collapsed;
                        if (value != null && !string.IsNullOrEmpty(value.ToString()))
                        {
                            if (value.ToString().StartsWith("TigerPawsImageSource_"))
                            {
                                returnVisibility = Visibility.Visible;
                            }
                        }
                        returnValue = returnVisibility;
                        break;
                    case TIGERPAWSIMAGESOURCE:
                        // paw3 is the fallback for null, for unknown values and for prefixed
                        // values other than paw1 and paw2.
                        imageSource = "/Images/paw3.png";
                        if (value != null)
                        {
                            switch (value.ToString())
                            {
                                case "TigerPawsImageSource_paw1":
                                    imageSource = "/Images/paw1.png";
                                    break;
                                case "TigerPawsImageSource_paw2":
                                    imageSource = "/Images/paw2.png";
                                    break;
                            }
                        }
                        returnValue = new BitmapImage(new Uri(imageSource, UriKind.Relative));
                        break;
                    // Maps a delivery status to a status icon, matching case-sensitively.
                    case MESSAGESTATUSICON:
                        if (value != null)
                        {
                            switch (value.ToString())
                            {
                                // Pending and New, like unlisted statuses, leave the path empty.
                                case "Pending":
                                    break;
                                case "Undelivered":
                                    imageSource = "/Images/StatusIcons/error_28.png";
                                    break;
                                case "New":
                                    break;
                                case "Delivered":
                                    imageSource = "/Images/StatusIcons/delivered_28.png";
                                    break;
                                case "Read":
                                    imageSource = "/Images/StatusIcons/read_28.png";
                                    break;
                            }
                        }
                        if (string.IsNullOrEmpty(imageSource))
                        {
                            // An image with no source is returned rather than null, so the bound
                            // image shows nothing.
                            returnValue = new BitmapImage();
                        }
                        else
                        {
                            returnValue = new BitmapImage(new Uri(imageSource, UriKind.Relative));
                        }
                        break;
                    case SENTMESSAGESTATUS:
                        if (value != null)
                        {
                            // Only Delivered and Read get icons here; Undelivered, which has an
                            // error icon under MessageStatusIcon, gets an empty image.
                            switch (value.ToString())
                            {
                                case "Delivered":
                                    imageSource = "/Images/StatusIcons/delivered_28.png";
                                    break;
                                case "Read":
                                    imageSource = "/Images/StatusIcons/read_28.png";
                                    break;
                            }
                        }
                        if (string.IsNullOrEmpty(imageSource))
                        {
                            returnValue = new BitmapImage();
                        }
                        else
                        {
                            returnValue = new BitmapImage(new Uri(imageSource, UriKind.Relative));
                        }
                        break;
                    case TEMPLATETYPE_RECEIVEDTEXT:
                        returnVisibility = Visibility.Collapsed;
                        // The value's text must be exactly "1", so an int 1 or the string "1"
                        // matches, while true, whose text is "True", does not; the three cases
                        // below use the same test.
                        if (value != null && value.ToString() == "1")
                        {
                            returnVisibility = Visibility.Visible;
                        }
                        returnValue = returnVisibility;
                        break;
                    case TEMPLATETYPE_RECEIVEDPHOTO:
                        returnVisibility = Visibility.Collapsed;
                        if (value != null && value.ToString() == "1")
                        {
                            returnVisibility = Visibility.Visible;
                        }
                        returnValue = returnVisibility;
                        break;
                    case TEMPLATETYPE_SENTTEXT:
                        returnVisibility = Visibility.Collapsed;
                        if (value != null && value.ToString() == "1")
                        {
                            returnVisibility = Visibility.Visible;
                        }
                        returnValue = returnVisibility;
                        break;
                    case TEMPLATETYPE_SENTPHOTO:
                        returnVisibility = Visibility.Collapsed;
                        if (value != null && value.ToString() == "1")
                        {
                            returnVisibility = Visibility.Visible;
                        }
                        returnValue = returnVisibility;
                        break;
                }
            }


            return returnValue;
        }

        /// <summary>
        /// Throws on every call, so bindings that use this converter must not write back to their
        /// source, as a TwoWay binding would.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
