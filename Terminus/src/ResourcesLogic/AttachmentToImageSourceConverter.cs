/*
 * Chooses the image to show for a chat attachment: its embedded thumbnail when that decodes,
 * otherwise a placeholder file name picked by MIME type and then by extension. Group and private
 * attachments are read identically, and anything else gets the document placeholder.
 */
using System.IO;
using System.Globalization;

using Microsoft.Maui.Controls;

using Terminus.DAL.Models.DataBaseModels.Chats.GroupChats;
using Terminus.DAL.Models.DataBaseModels.Chats.PrivateChat;

namespace Terminus.ResourcesLogic;

public class AttachmentToImageSourceConverter : IValueConverter
{
    public string ImagePlaceholder { get; set; } = "picturetemplate.png";
    public string VideoPlaceholder { get; set; } = "playicon.png";
    public string DocumentPlaceholder { get; set; } = "document.png";

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string? b64 = null, mime=null, name=null, path=null;
        
        if (value is GroupMessageAttachment ga)      { b64=ga.ThumbnailBase64; mime=ga.FileType;  name=ga.FileName;  path=ga.LocalFilePath; }
        else if (value is PrivateMessageAttachment pa){ b64=pa.ThumbnailBase64; mime=pa.FileType;  name=pa.FileName;  path=pa.LocalFilePath; }
        else return DocumentPlaceholder;
        
        if (!string.IsNullOrWhiteSpace(b64))
        {
            try
            {
                var raw = b64!;
                var i = raw.IndexOf(',');
                // Drops everything up to the first comma, so a data URI such as
                // "data:image/png;base64,AAAA" decodes as "AAAA"; plain Base64 without a comma is
                // used unchanged.
                if (i >= 0) raw = raw[(i + 1)..];
                var bytes = System.Convert.FromBase64String(raw);
                // The factory builds a fresh MemoryStream over the same bytes on each call, so the
                // image can be reloaded without reusing a consumed stream.
                return ImageSource.FromStream(() => new MemoryStream(bytes));
            }
            catch { }
        }
        
        // A thumbnail that fails to decode falls through to the placeholder choice below.
        var type = (mime ?? "").ToLowerInvariant();
        if (type.StartsWith("image/")) return ImagePlaceholder;
        if (type.StartsWith("video/")) return VideoPlaceholder;
        if (!string.IsNullOrEmpty(type)) return DocumentPlaceholder;

        // A name with no extension gives an empty string, not null, so the path is not consulted
        // and the document placeholder is returned.
        var ext = GetExt(name) ?? GetExt(path);
        if (ext != null)
        {
            if (IsImageExt(ext)) return ImagePlaceholder;
            if (IsVideoExt(ext)) return VideoPlaceholder;
            else return DocumentPlaceholder;
        }

        return DocumentPlaceholder;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();

    private static string? GetExt(string? pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName)) return null;
        try { return Path.GetExtension(pathOrName)?.ToLowerInvariant(); }
        catch { return null; }
    }

    private static bool IsImageExt(string ext) =>
        ext is ".png" or ".jpg" or ".bmp" or ".gif" or ".jpeg" or ".webp" or ".heic";

    private static bool IsVideoExt(string ext) =>
        ext is ".mp4" or ".mov" or ".m4v" or ".avi" or ".mkv" or ".webm";
}
