/*
 * Turns a StateStatus into a short progress label for a message. Succeeded, any unlisted member
 * and any value that is not a StateStatus all give an empty string, so a finished item shows no
 * label.
 */
using Terminus.DAL.Models.App.Enums;

namespace Terminus.ResourcesLogic;

public class StatusToStringConverter : Microsoft.Maui.Controls.IValueConverter
{
    public object Convert(object value,
        Type targetType,
        object parameter,
        System.Globalization.CultureInfo culture)
    {
        // Null and values of other types fail this pattern and drop to the empty-string return
        // below.
        if (value is StateStatus messageStatusView)
        {
            // возвращаем строковое название
            return messageStatusView switch
            {
                StateStatus.CombineData => "Combine data",
                StateStatus.EncryptingData => "Encrypting data",
                StateStatus.SendingData => "Sending data",
                StateStatus.Succeeded => string.Empty,
                StateStatus.UploadingFile => "Uploading file",
                StateStatus.UploadedFile => "Uploaded file",
                StateStatus.Deleting => "Deleting",
                _ => string.Empty
            };
        }

        return string.Empty; // если не StateStatus, то пусто
    }

    public object ConvertBack(object value,
        Type targetType,
        object parameter,
        System.Globalization.CultureInfo culture)
    {
        // One-way only: a two-way binding throws here when the target changes.
        throw new NotImplementedException();
    }
}
