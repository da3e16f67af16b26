/*
 * Adds to the partial ChatsPage a private nested sealed partial class whose only member here is an
 * empty public constructor.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Terminus.Helpers;
using Terminus.BLL.Interfaces;
using Terminus.BLL.Encryption;

namespace Terminus.Pages.Main
{
    [StaticPage]
    public partial class ChatsPage : ContentPage, INotifyPropertyChanged
    {
        private sealed partial class iv
        {
            /// <summary>
            /// Runs no statements of its own, so creating an instance only runs field initializers.
            /// </summary>
            public iv()
            {
            }
        }
    }
}
