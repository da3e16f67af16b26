namespace Terminus.DAL.Models.App.Enums;

/// <summary>
/// Where a local record stands on its way to the server: the names the view models, the
/// converters and the private, group and removal flows of the BLL set and read.
/// </summary>
public enum StateStatus
{
    Created,
    Encrypted,
    Sended,
    Uploading,
    Uploaded,
    Deleted,
    SendingIsPending,
    StartFileUploading,
    FinishFileUploading,
    BeingSent,
    Sending,
    Send,
    Removing,
    Success,
    Pending,
    Synced,
    Local,
    New,
    FileUploading,
    FileUploaded,
    Sent,
    Succeeded,
    CombineData,
    EncryptingData,
    SendingData,
    UploadingFile,
    UploadedFile,
    Deleting
}
