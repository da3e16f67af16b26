/*
 * Tells XAML bindings whether a chat attachment is of the kind named in the converter parameter,
 * returning a boolean. Group and private attachments are read the same way, and the kind comes
 * from the MIME type first, falling back to the file extension.
 */
using System.Globalization;

using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;
using Terminus.DAL.Models.DataBaseModels.Enums;

namespace Terminus.ResourcesLogic;

public class AttachmentKindConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var want = parameter?.ToString();
        string? mime = null, name = null, path = null;

        if (value is GroupMessageAttachment ga)   { mime = ga.FileType; name = ga.FileName; path = ga.LocalFilePath; }
        else if (value is PrivateMessageAttachment pa) { mime = pa.FileType; name = pa.FileName; path = pa.LocalFilePath; }
        else return false;

        var kind = DetectKind(mime, name, path);
        // The match ignores case and uses the enum name, so parameter "image" with FileType
        // "image/png" yields true; a null parameter never matches.
        return string.Equals(want, kind.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();

    private static AttachmentKind DetectKind(string? mime, string? name, string? path)
    {
        var type = (mime ?? "").ToLowerInvariant();
        if (type.StartsWith("image/")) return AttachmentKind.Image;
        if (type.StartsWith("video/")) return AttachmentKind.Video;
        // Any other non-empty MIME type wins over the extension, so "application/pdf" on a .png
        // file still counts as Document.
        if (!string.IsNullOrEmpty(type)) return AttachmentKind.Document;

        var ext = (Path.GetExtension(name ?? path ?? "") ?? "").ToLowerInvariant();
        if (ext is ".png" or ".jpg" or ".bmp" or ".gif" or ".jpeg" or ".webp" or ".heic") return AttachmentKind.Image;
        if (ext is ".mp4" or ".mov" or ".m4v" or ".avi" or ".mkv" or ".webm") return AttachmentKind.Video;
        if (!string.IsNullOrWhiteSpace(ext)) return AttachmentKind.Document;

        return AttachmentKind.Unknown;
    }
}
