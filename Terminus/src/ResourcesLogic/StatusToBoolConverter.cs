using Terminus.DAL.Models.App.Enums;

namespace Terminus.ResourcesLogic;

public class StatusToBoolConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is StateStatus status)
        {
            // true для любого статуса, кроме Succeeded
            // false, когда статус Succeeded
            return status != StateStatus.Succeeded;
        }
        // Если это не StateStatus, возвращаем false
        return false;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
