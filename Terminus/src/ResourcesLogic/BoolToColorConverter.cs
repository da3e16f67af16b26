/*
 * Maps a flag to a status colour: true gives red, while false, null or any non-bool value gives
 * lime green.
 */
using System;
using System.Globalization;

using Microsoft.Maui.Controls;

namespace Terminus.ResourcesLogic;

public class BoolToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        bool isSettled = value is bool b && b;
        return isSettled
            ? Colors.Red
            : Colors.LimeGreen;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
