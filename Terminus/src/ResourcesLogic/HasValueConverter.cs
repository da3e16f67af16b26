using System;
using System.Globalization;
using System.Reflection;

namespace Terminus.ResourcesLogic;

/// <summary>
/// Конвертер для проверки наличия значения.
/// Универсальный: проверяет само значение или его свойство, имя которого передано в parameter.
/// </summary>
public class HasValueConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value == null)
            return false;

        // Если это строка — проверяем на пустоту
        if (value is string str)
            return !string.IsNullOrWhiteSpace(str);

        // Если parameter — имя свойства, которое нужно проверить
        if (parameter is string propName)
        {
            var prop = value.GetType().GetProperty(propName);
            if (prop != null)
            {
                var propValue = prop.GetValue(value);

                // Для строки: проверяем Null/Empty
                if (propValue is string propStr)
                    return !string.IsNullOrWhiteSpace(propStr);

                // Для всего остального — Null или нет
                return propValue != null;
            }
        }

        // fallback — значение не Null
        return true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
