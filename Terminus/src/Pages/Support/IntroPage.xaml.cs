/*
 * Shows a four-slide introduction and hands control to the app shell when the user starts. The
 * constructor builds the start command and the slides, then binds the page to itself so the XAML
 * reads both properties from here.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using Terminus.DAL.Models.LocalModels.Support;

namespace Terminus.Pages.Support;

public partial class IntroPage : ContentPage
{
    public ObservableCollection<IntroSlide> Slides { get; set; }
    public ICommand StartCommand { get; }

    public IntroPage()
    {
        InitializeComponent();

        // If the current shell is not an AppShell, the command finishes without doing anything.
        StartCommand = new Command(async () =>
        {
            if (Shell.Current is AppShell appShell)
            {
                await appShell.InitializeAfterIntro();
            }
        });

        // Only the last slide passes true as the final argument.
        Slides = new ObservableCollection<IntroSlide>
        {
            new IntroSlide(
                "Welcome to Terminus",
                "Before You Start",
                "Unlike other messengers, Terminus doesn't use background services. It only updates your chats when the app is open.",
                "",
                "logo.png",
                false
            ),
            new IntroSlide(
                "",
                "Sending Messages",
                "When you send a message, make sure its status changes to \"Sent\" before you close the app.",
                "",
                "sent.jpg",
                false
            ),
            new IntroSlide(
                "",
                "Receiving Messages",
                "Each update cycle takes 3-5 seconds to receive and decrypt Terminus messages. After opening the app, please wait for your chats to update.",
                "",
                "sync.jpg",
                false
            ),
            new IntroSlide(
                "",
                "Push Notifications",
                "While we heavily focus on security, we still provide push notifications every time you receive a new Terminus message or someone calls you.",
                "",
                "notification.png",
                true
            )
        };

        // This runs after both properties are assigned because neither setter calls
        // OnPropertyChanged, so bindings resolved earlier would see null.
        BindingContext = this;
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true marks the press as handled, so the back button does not leave this page.
        return true;
    }
}
