/*
 * Declares a private enum nested in ChatPage, with four attachment categories.
 */
namespace Terminus.Pages.Chat;

public partial class ChatPage
{
    private enum AttachmentKind
    {
        Image,
        Video,
        Document,
        Other
    }
}
