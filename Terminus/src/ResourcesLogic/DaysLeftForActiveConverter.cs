/*
 * Shows how many whole days remain until a subscription expiry, but only when SubStatus is 1;
 * otherwise the text is empty.
 */
using System;
using System.Globalization;

using Microsoft.Maui.Controls;
using Terminus.Settings;

namespace Terminus.ResourcesLogic;

public class DaysLeftForActiveConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (Settings.Settings.UserSettings.Instance.SubStatus == 1 && value is DateTime expiry)
        {
            // TimeSpan.Days truncates toward zero, so an expiry 12 hours past gives 0 and "0
            // day(s) left"; "Expired" appears only after a full day.
            var days = (expiry - DateTime.UtcNow).Days;
            return days < 0 ? "Expired" : $"{days} day(s) left";
        }
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType,
                              object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
