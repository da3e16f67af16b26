/*
 * Picks one of two hex colours given as "whenTrue|whenFalse" in the converter parameter, so
 * "#FF0000|#00FF00" gives red for true.
 */
using System.Globalization;
using Microsoft.Maui.Controls;

namespace Terminus.ResourcesLogic;

public class BooleanToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType,
      object parameter, CultureInfo culture)
    {
        if (parameter is null || value is null)
            return Colors.Transparent;

        var colors = parameter.ToString()?.Split('|');
        if (colors is null || colors.Length != 2)
            return Colors.Transparent;

        // A non-bool value counts as false and gets the second colour; a missing parameter or a
        // part count other than two gives transparent.
        bool isActive = false;
        if (value is bool b) isActive = b;

        return !isActive
            ? Color.FromHex(colors[1])
            : Color.FromHex(colors[0]);
    }

    public object ConvertBack(object value, Type targetType,
        object parameter, CultureInfo culture)
            => throw new NotImplementedException();
}
