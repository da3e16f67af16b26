/*
 * Maps a subscription status, bound as a plain int, to a plan label. Any other input gives
 * "Unknown".
 */
using System;
using System.Globalization;
using Terminus.DAL.Models.App.Enums;
using Terminus.DAL.Models.DataBaseModels.Enums;


namespace Terminus.ResourcesLogic;

public class SubStatusToStringConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Enum.IsDefined guards the cast, so an int with no matching member gives "Unknown" rather
        // than an undefined enum value.
        if (value is int intValue && Enum.IsDefined(typeof(SubStatus), intValue))
        {
            SubStatus status = (SubStatus)intValue;

            // Only Active, Unconfirmed and Inactive have labels. Any other defined member still
            // gives "Unknown".
            return status switch
            {
                SubStatus.Active => "Subscription plan: Lifetime access (AoI)",
                SubStatus.Unconfirmed=> "Subscription plan: Active",
                SubStatus.Inactive => "Subscription plan: Inactive",
                _ => "Unknown"
            };
        }
        return "Unknown";
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
