/*
 * Formats a UTC DateTime as a short local timestamp. Today shows the time only, the day before
 * shows "Yesterday" plus the time, and anything else shows day, month and time. Non-DateTime
 * values are returned unchanged.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace Terminus.ResourcesLogic;

public class UtcToLocalTimeConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DateTime utcTime)
        {
            // Делаем DateTimeKind.Utc (чтобы ToLocalTime работал корректно)
            DateTime utcMarked = DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);

            // Переводим в локальное время (следуя настройкам ОС)
            DateTime localTime = utcMarked.ToLocalTime();

            // Today and yesterday come from the local clock at the moment of conversion.
            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);

            if (localTime.Date == today)
            {
                return localTime.ToString("HH:mm", culture);
            }
            else if (localTime.Date == yesterday)
            {
                // Interpolation formats with the current culture, not the culture argument.
                return $"Yesterday, {localTime:HH:mm}";
            }
            else
            {
                // No year is shown, so the same day in different years looks alike.
                return localTime.ToString("dd.MM, HH:mm", culture);
            }
        }

        return value;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        // One-way only: a two-way binding throws here.
        throw new NotSupportedException("ConvertBack is not supported.");
    }
}
