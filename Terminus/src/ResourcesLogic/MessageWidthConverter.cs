/*
 * Ignores the bound value and returns 80% of the main display width in device-independent units.
 * For example, 1920 px at density 1.5 gives 1280 × 0.8 = 1024.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Devices;

namespace Terminus.ResourcesLogic;

public class MessageWidthConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var screen = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
        return screen * 0.8;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
