// The "transfer subscription" modal: the subscription belongs to another device of the user; its
// one button runs the transfer it is given, then closes the modal.
using Microsoft.Maui.Controls;

namespace Terminus.Pages.Modals;

public class TransferSubscriptionModal : ContentPage
{
    /// <summary>
    /// The page only invokes this action; what the transfer does is up to the caller.
    /// </summary>
    private readonly Func<Task> _onTransfer;

    public TransferSubscriptionModal(Func<Task> onTransfer)
    {
        _onTransfer = onTransfer;
        // The semi-transparent black fills the page behind the centred card, dimming whatever lies
        // underneath the modal.
        BackgroundColor = Color.FromArgb("#66000000");
        var button = new Button { Text = "Transfer to this device" };
        button.Clicked += OnTransferClicked;
        Content = new Border
        {
            Padding = 22, WidthRequest = 320, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center,
            BackgroundColor = Color.FromArgb("#141518"), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            Content = new VerticalStackLayout
            {
                Spacing = 16,
                Children =
                {
                    new Label { Text = "Subscription on another device", FontSize = 20, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center },
                    new Label { Text = "Your subscription is active on another device. Move it to this one?", TextColor = Color.FromArgb("#A0A3AA"), HorizontalTextAlignment = TextAlignment.Center },
                    button
                }
            }
        };
    }

    /// <summary>
    /// The modal is popped only after the transfer task completes. If the task throws,
    /// PopModalAsync is not reached and the modal stays open.
    /// </summary>
    private async void OnTransferClicked(object? sender, EventArgs e)
    {
        await _onTransfer();
        await Navigation.PopModalAsync();
    }
}
