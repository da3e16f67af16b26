/*
 * Defines a private enum of four attachment kinds, nested in the page class and visible only
 * there.
 */
namespace Terminus.Pages.GroupChats
{
	using System.ComponentModel;
	using Microsoft.Maui.Controls;

	public partial class GroupChatPage : ContentPage, IQueryAttributable, INotifyPropertyChanged
	{
		private enum AttachmentKind
		{
			Image,
			Video,
			Document,
			Other
		}
	}
}
