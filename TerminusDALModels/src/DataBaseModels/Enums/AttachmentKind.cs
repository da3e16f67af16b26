namespace Terminus.DAL.Models.DataBaseModels.Enums;

/// <summary>The kind of an attachment, by its file type.</summary>
public enum AttachmentKind
{
    Image,
    Video,
    Document,
    Other,
    Unknown
}
