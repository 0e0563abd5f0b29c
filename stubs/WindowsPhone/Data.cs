// Stand-in for the Windows Phone 7.1 runtime (System.Windows.Data): a plain replacement with only
// the types and members that the built code calls, so that it runs off the phone.
using System.Globalization;

namespace System.Windows.Data
{
    /// <summary>
    /// Converts a bound value for display, and back.
    /// </summary>
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}
