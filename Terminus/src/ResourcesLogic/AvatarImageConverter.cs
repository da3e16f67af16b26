/*
 * Turns a user's Base64 avatar into an image, using the bundled person.png when there is no user,
 * no image data, or data that fails to decode.
 */
using System.IO;
using System.Globalization;

using Microsoft.Maui.Controls;

using Terminus.DAL.Models.DataBaseModels.User;

namespace Terminus.ResourcesLogic;

public class AvatarImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var user = value as UserAvatar;
        // Unlike the attachment converter, no data-URI prefix is stripped, so a string beginning
        // "data:image/..." fails decoding and shows the fallback.
        if (user?.Base64Image is not null)
        {
            try
            {
                // Decode Base64 → byte[]
                var imageBytes = System.Convert.FromBase64String(user.Base64Image);
                // Wrap in MemoryStream → wrap in a stream delegate → build ImageSource
                return ImageSource.FromStream(() => new MemoryStream(imageBytes));
            }
            catch
            {
                return "person.png";
            }
        }

        return "person.png";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotImplementedException();
}
