/*
 * Builds, in code, the visual tree for each entry in the account's device list. A DataTemplate
 * factory creates a card whose outer gradient outline, chosen by DataTriggers on the item's
 * IsCurrent value, frames an inner panel. That panel holds a three-column grid with the platform
 * icon, the text details and a logout button. All entry content comes from bindings on the item,
 * and the logout button hands that whole item to OnDeviceLogoutClicked.
 */
using Microsoft.Maui.Controls.Shapes;

namespace Terminus.Pages.Main;

/// <summary>
/// Page that lists devices the user logged in from, with per-device logout.
/// </summary>
public partial class MyDevicesPage : ContentPage
{
#if MYDEVICESPAGEMODEL // MyDevicesPageModel exists nowhere, and this constructor builds no UI (see README)
    /// <summary>
    /// Initializes a new instance of the MyDevicesPage class.
    /// </summary>
    /// <param name="viewModel">View model for device management.</param>
    public MyDevicesPage(MyDevicesPageModel viewModel)
    {
        // The page binds to the view model, while the paths inside the device template
        // (PlatformIcon, DisplayName, IsCurrent and the rest) name properties of each device item.
        this.BindingContext = viewModel;
    }
#endif

    /// <summary>
    /// Builds the item template for a single device entry.
    /// </summary>
    private DataTemplate CreateDeviceTemplate()
    {
        // The factory runs once for each item it builds, so every card gets its own elements,
        // triggers and brushes instead of sharing instances.
        return new DataTemplate(() =>
        {
            // The 1.3 padding leaves a thin strip around the inner border, so the gradient set by
            // the triggers shows only as an outline.
            var card = new Border
            {
                Padding = new Thickness(1.3),
                Margin = new Thickness(0, 5),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) }
            };

            // Highlighted outline for the current device, muted outline otherwise.
            card.Triggers.Add(CreateBackgroundTrigger("True",
                CreateGradient(("#21D4FD", 0f), ("#0EA5C6", 0.45f), ("#0A7289", 1f))));
            card.Triggers.Add(CreateBackgroundTrigger("False",
                CreateGradient(("#1A1919", 0f), ("#3A3D42", 0.3f), ("#4A4D52", 1f))));

            // The inner background is a fixed gradient, so only the outline changes between the
            // current device and the others.
            var inner = new Border
            {
                Padding = new Thickness(16),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
                Background = CreateGradient(("#111214", 0f), ("#15171A", 0.55f), ("#181B1F", 1f))
            };

            // The fixed 56 and 40 columns match the icon and logout holders, and the star column
            // gives the text whatever width remains after them and the two 14-unit gaps.
            var grid = new Grid
            {
                ColumnSpacing = 14,
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(56)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(40))
                }
            };

            var icon = new Image
            {
                Aspect = Aspect.AspectFit,
                Opacity = 0.95
            };
            icon.SetBinding(Image.SourceProperty, new Binding("PlatformIcon"));

            var iconHolder = new Border
            {
                WidthRequest = 56,
                HeightRequest = 56,
                StrokeThickness = 0,
                BackgroundColor = Colors.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
                Padding = new Thickness(5),
                VerticalOptions = LayoutOptions.Center,
                Content = icon
            };
            grid.Add(iconHolder, 0);

            var details = new VerticalStackLayout
            {
                Spacing = 4,
                VerticalOptions = LayoutOptions.Center
            };

            var titleRow = new HorizontalStackLayout { Spacing = 6 };

            // One line with tail truncation keeps a long device name from pushing the badge off
            // the title row.
            var nameLabel = new Label
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                VerticalOptions = LayoutOptions.Center,
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("DisplayName"));
            titleRow.Children.Add(nameLabel);

            var currentBadge = new Border
            {
                Padding = new Thickness(6, 2),
                StrokeThickness = 0,
                BackgroundColor = Color.FromArgb("#162126"),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6) },
                VerticalOptions = LayoutOptions.Center,
                Content = new Label
                {
                    Text = "This device",
                    FontSize = 10,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#21D4FD")
                }
            };
            // The badge appears only when IsCurrent is true, which is the same condition that
            // selects the highlighted outline.
            currentBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCurrent"));
            titleRow.Children.Add(currentBadge);

            details.Children.Add(titleRow);

            var subtitleLabel = new Label
            {
                FontSize = 10,
                TextColor = Color.FromArgb("#8A9098"),
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            subtitleLabel.SetBinding(Label.TextProperty, new Binding("Subtitle"));
            details.Children.Add(subtitleLabel);

            // Unlike the name and subtitle, the last sign-in text may wrap onto a second line
            // before it is cut off.
            var lastAuthorizedLabel = new Label
            {
                FontSize = 10,
                TextColor = Color.FromArgb("#C9CDD2"),
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 2
            };
            lastAuthorizedLabel.SetBinding(Label.TextProperty, new Binding("LastAuthorizedText"));
            details.Children.Add(lastAuthorizedLabel);

            grid.Add(details, 1);

            var logoutButton = new ImageButton
            {
                Source = ImageSource.FromFile("devicelogout.png"),
                BackgroundColor = Colors.Transparent,
                WidthRequest = 25,
                HeightRequest = 25,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Opacity = 0.9
            };
            // The "." path makes the device item itself the button's CommandParameter, and every
            // card's button is wired to the same OnDeviceLogoutClicked handler.
            logoutButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));
            logoutButton.Clicked += OnDeviceLogoutClicked;

            var pressedTrigger = new Trigger(typeof(ImageButton))
            {
                Property = ImageButton.IsPressedProperty,
                Value = true
            };
            // While the button is pressed it shrinks to 0.88 scale and becomes fully opaque. When
            // IsPressed returns to false, the trigger's setters are undone, restoring scale 1 and
            // opacity 0.9.
            pressedTrigger.Setters.Add(new Setter { Property = VisualElement.ScaleProperty, Value = 0.88 });
            pressedTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1d });
            logoutButton.Triggers.Add(pressedTrigger);

            var logoutHolder = new Border
            {
                WidthRequest = 40,
                HeightRequest = 40,
                StrokeThickness = 0,
                BackgroundColor = Colors.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
                VerticalOptions = LayoutOptions.Center,
                Content = logoutButton
            };
            grid.Add(logoutHolder, 2);

            inner.Content = grid;
            card.Content = inner;
            return card;
        });
    }

    /// <summary>
    /// Returns a trigger that sets the border's Background to the given brush while the item's
    /// IsCurrent matches isCurrent, which is given as the text "True" or "False". The template adds
    /// one trigger of each kind, so both values of IsCurrent have a brush.
    /// </summary>
    private static DataTrigger CreateBackgroundTrigger(string isCurrent, Brush background)
    {
        var trigger = new DataTrigger(typeof(Border))
        {
            Binding = new Binding("IsCurrent"),
            Value = isCurrent
        };
        trigger.Setters.Add(new Setter { Property = VisualElement.BackgroundProperty, Value = background });
        return trigger;
    }

    /// <summary>
    /// Each (Color, Offset) pair becomes a gradient stop, in argument order, on a line running
    /// diagonally from the top-left corner (0,0) to the bottom-right corner (1,1). Offsets from 0
    /// to 1 are positions along that diagonal, so a stop at 0.45 sits just before the middle.
    /// </summary>
    private static LinearGradientBrush CreateGradient(params (string Color, float Offset)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1)
        };
        foreach (var stop in stops)
        {
            // Color.FromArgb parses the hex string into a color for this stop.
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(stop.Color), stop.Offset));
        }
        return brush;
    }
}
