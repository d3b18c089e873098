/*
 * Lets the user edit the stored AppSettings: minimum elevation, days after launch, the reminder
 * switch and a typed location. The constructor loads the current settings into the controls;
 * nothing is written until Save, so Cancel only pops the page. SaveAsync checks both coordinates,
 * asks for notification permission when reminders are on, writes a fresh AppSettings and sets
 * MainPage.ReloadOnNextAppear so the first page fetches again when it reappears.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace StarLink;

public sealed class SettingsPage : ContentPage
{
    private readonly Slider _elevation;
    private readonly Slider _days;
    private readonly Label _elevationValue;
    private readonly Label _daysValue;
    private readonly Switch _remind;
    private readonly Switch _typed;
    private readonly Entry _latitude;
    private readonly Entry _longitude;

    public SettingsPage()
    {
        Title = "Settings";
        BackgroundColor = Color.FromArgb("#0B1020");

        // These initial values are replaced by the loaded settings a few lines below.
        _elevation = new Slider { Minimum = 10, Maximum = 40, Value = 20 };
        _days = new Slider { Minimum = 3, Maximum = 21, Value = 14 };
        _elevationValue = new Label { TextColor = Color.FromArgb("#F7F3E8"), FontSize = 16 };
        _daysValue = new Label { TextColor = Color.FromArgb("#F7F3E8"), FontSize = 16 };

        _remind = new Switch();
        _typed = new Switch();
        _latitude = EntryOf("Latitude");
        _longitude = EntryOf("Longitude");

        var s = AppSettings.Load();
        _elevation.Value = s.MinimumElevation;
        _days.Value = s.DaysAfterLaunch;
        _remind.IsToggled = s.Remind;
        _typed.IsToggled = s.TypedLocation;
        // Four decimals in the current culture, the same culture double.TryParse uses in
        // SaveAsync; saving without editing rounds, so 51.47792 is stored as 51.4779.
        _latitude.Text = s.Latitude.ToString("0.0000");
        _longitude.Text = s.Longitude.ToString("0.0000");

        UpdateLabels();
        // UpdateLabels ran once above for the loaded values; these handlers keep the text in step
        // while a slider is dragged.
        _elevation.ValueChanged += (_, _) => UpdateLabels();
        _days.ValueChanged += (_, _) => UpdateLabels();

        var cancel = new Button
        {
            Text = "Cancel",
            TextColor = Color.FromArgb("#F7F3E8"),
            BackgroundColor = Color.FromArgb("#1C2438"),
            FontSize = 18,
            HeightRequest = 52,
        };
        // Cancel discards edits because the controls are read only in SaveAsync.
        cancel.Clicked += async (_, _) => await Navigation.PopAsync();

        var save = new Button
        {
            Text = "Save",
            TextColor = Color.FromArgb("#0B1020"),
            BackgroundColor = Color.FromArgb("#F2C14E"),
            FontSize = 18,
            HeightRequest = 52,
        };
        save.Clicked += async (_, _) => await SaveAsync();

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(22, 18),
                Spacing = 12,
                Children =
                {
                    new Label
                    {
                        Text = "Settings",
                        TextColor = Color.FromArgb("#F2C14E"),
                        FontSize = 28,
                        FontAttributes = FontAttributes.Bold,
                    },
                    LabelOf("Lowest elevation to bother with"),
                    _elevation,
                    _elevationValue,
                    LabelOf("How many days after launch still count"),
                    _days,
                    _daysValue,
                    Row("Remind me 15 minutes before", _remind),
                    Row("Type a location instead of GPS", _typed),
                    _latitude,
                    _longitude,
                    save,
                    cancel,
                },
            },
        };
    }

    private async Task SaveAsync()
    {
        // Both entries must parse and lie in range, bounds included, even when the typed-location
        // switch is off, because both are saved every time.
        if (!double.TryParse(_latitude.Text, out var latitude) || latitude is < -90 or > 90 ||
            !double.TryParse(_longitude.Text, out var longitude) || longitude is < -180 or > 180)
        {
            await DisplayAlertAsync("Location", "Latitude is -90 to 90. Longitude is -180 to 180.", "OK");
            return;
        }

        // The question comes when its meaning is clear, not at launch.
        if (_remind.IsToggled)
        {
            try
            {
                // The result is not read; Remind is saved as toggled whatever the answer.
                await Permissions.RequestAsync<Permissions.PostNotifications>();
            }
            catch (Exception)
            {
                // A refused permission just leaves the toggle without effect.
            }
        }

        new AppSettings
        {
            // Rounded the same way UpdateLabels shows it, so a slider at 14.6 displays and saves
            // 15; elevation stays a double, days become an int.
            MinimumElevation = Math.Round(_elevation.Value),
            DaysAfterLaunch = (int)Math.Round(_days.Value),
            Remind = _remind.IsToggled,
            TypedLocation = _typed.IsToggled,
            Latitude = latitude,
            Longitude = longitude,
        }.Save();

        // The first page reloads on its next appearing.
        MainPage.ReloadOnNextAppear = true;
        // Popping back brings MainPage's OnAppearing, which reads and clears the flag and loads
        // with the new settings.
        await Navigation.PopAsync();
    }

    private void UpdateLabels()
    {
        // Math.Round rounds halves to even, so 20.5 shows 20 and 21.5 shows 22, the same values
        // SaveAsync stores.
        _elevationValue.Text = $"{Math.Round(_elevation.Value):0}° above the horizon";
        _daysValue.Text = $"{Math.Round(_days.Value):0} days";
    }

    private static Label LabelOf(string text) => new()
    {
        Text = text,
        TextColor = Color.FromArgb("#F7F3E8"),
        FontSize = 18,
    };

    private static Entry EntryOf(string placeholder) => new()
    {
        Placeholder = placeholder,
        Keyboard = Keyboard.Numeric,
        TextColor = Color.FromArgb("#F7F3E8"),
        PlaceholderColor = Color.FromArgb("#8E97A8"),
        BackgroundColor = Color.FromArgb("#1C2438"),
        FontSize = 18,
        HeightRequest = 48,
    };

    /// <summary>
    /// The label takes the star column and the switch the auto column to its right, so long text
    /// wraps instead of pushing the switch off screen.
    /// </summary>
    private static Grid Row(string text, Switch toggle)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };

        var label = new Label
        {
            Text = text,
            TextColor = Color.FromArgb("#F7F3E8"),
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap,
        };

        grid.Add(label);
        // Column 1, row 0; the label added above stays in the default column 0.
        grid.Add(toggle, 1, 0);
        return grid;
    }
}
