/*
 * Shows the viewing answer for the user's position and links to the settings and pointing pages.
 * LoadAsync reads AppSettings, gets an Observer from LocateAsync, asks SkyLoader for a SkySession
 * and passes it to Show, which fills the labels and enables Point me. The stored _session is
 * shared by the button handlers, the 15-second timer and UpdateCountdown, which rewrites the
 * countdown and raises a one-time in-page alert inside the reminder window. SettingsPage sets the
 * static ReloadOnNextAppear flag so that coming back here fetches again.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace StarLink;

public sealed class MainPage : ContentPage
{
    private readonly Label _headline;
    private readonly Label _look;
    private readonly Label _detail;
    private readonly Label _note;
    private readonly Label _countdown;
    private readonly Label _status;
    private readonly Button _point;
    private readonly Button _refresh;
    private readonly ActivityIndicator _busy;

    /// <summary>
    /// Last session SkyLoader returned; it is replaced only on success, so a failed load leaves the
    /// earlier one for the timer and the Point me handler.
    /// </summary>
    private SkySession? _session;
    /// <summary>
    /// Set for the whole of LoadAsync so that a Refresh tap or an OnAppearing during a load does
    /// not start a second one.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True once the in-page alert has fired for the current session; Show clears it so each newly
    /// loaded session can alert once.
    /// </summary>
    private bool _reminded;

    /// <summary>
    /// Set by SettingsPage after a save and cleared by OnAppearing just before it reloads; it is
    /// static because SettingsPage holds no reference to this page.
    /// </summary>
    public static bool ReloadOnNextAppear { get; set; }

    public MainPage()
    {
        _headline = MakeLabel(40, bold: true);
        _look = MakeLabel(28, bold: true);
        _detail = MakeLabel(20, bold: false);
        _note = MakeLabel(18, bold: false);
        _countdown = MakeLabel(22, bold: true);
        _status = MakeLabel(15, bold: false);
        _point = MakeButton("Point me");
        _refresh = MakeButton("Refresh");
        _busy = new ActivityIndicator
        {
            IsRunning = false,
            Color = Color.FromArgb("#F2C14E"),
            IsVisible = false,
        };

        BackgroundColor = Color.FromArgb("#0B1020");

        var settings = MakeButton("Settings");
        settings.Clicked += async (_, _) =>
            await Navigation.PushAsync(new SettingsPage());

        _point.Clicked += async (_, _) =>
        {
            // Navigation needs a session whose answer has a sight; without one the tap does
            // nothing.
            if (_session?.Answer.Sight is not null)
            {
                await Navigation.PushAsync(new PointPage(_session));
            }
        };

        // Refresh passes force: true through to SkyLoader.LoadAsync, unlike the load started from
        // OnAppearing.
        _refresh.Clicked += async (_, _) => await LoadAsync(force: true);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(22, 18),
                Spacing = 14,
                Children =
                {
                    new Label
                    {
                        Text = "StarLink",
                        TextColor = Color.FromArgb("#F2C14E"),
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                    },
                    new HorizontalStackLayout
                    {
                        Spacing = 12,
                        Children = { settings, _refresh },
                    },
                    _busy,
                    _headline,
                    _look,
                    _countdown,
                    _detail,
                    _note,
                    _point,
                    _status,
                },
            },
        };

        // One quiet timer ticks the countdown even while the page is still.
        Dispatcher.StartTimer(TimeSpan.FromSeconds(15), () =>
        {
            UpdateCountdown();
            // Returning true keeps the timer repeating for as long as the page exists; nothing
            // here stops it.
            return true;
        });
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Loads when nothing has loaded yet or settings changed. If a load is already running,
        // control falls through to UpdateCountdown and the flag stays set, so the reload happens
        // on a later appearing.
        if (_session is null || ReloadOnNextAppear)
        {
            if (!_loading)
            {
                ReloadOnNextAppear = false;
                // The return skips the UpdateCountdown below because Show calls it after a
                // successful load.
                await LoadAsync();
                return;
            }
        }

        UpdateCountdown();
    }

    private async Task LoadAsync(bool force = false)
    {
        if (_loading)
        {
            return;
        }

        // The fields are cleared before the first await so stale text is not shown while fetching;
        // _status keeps its previous line until Show replaces it.
        _loading = true;
        _busy.IsVisible = true;
        _busy.IsRunning = true;
        _point.IsEnabled = false;
        _headline.Text = "Checking the sky…";
        _look.Text = "";
        _detail.Text = "";
        _note.Text = "";
        _countdown.Text = "";

        try
        {
            var settings = AppSettings.Load();
            // Null when permission is refused or no position is found; it is passed on to
            // SkyLoader as it is.
            var observer = await LocateAsync(settings);
            _session = await SkyLoader.LoadAsync(
                observer,
                settings.DaysAfterLaunch,
                settings.MinimumElevation,
                CancellationToken.None,
                force);

            Show(_session);
            // Runs after Show so that _session already holds the new answer the reminder reads.
            ScheduleReminder(settings);
        }
        catch (Exception ex)
        {
            // A page that explains itself plainly, not a blank screen.
            _headline.Text = "Something went wrong";
            // On failure _point stays disabled from the start of the load, and _session keeps its
            // earlier value.
            _note.Text = ex.Message;
        }
        finally
        {
            _busy.IsRunning = false;
            _busy.IsVisible = false;
            // Cleared in finally so that an exception cannot leave the page refusing every later
            // load.
            _loading = false;
        }
    }

    private void Show(SkySession session)
    {
        var answer = session.Answer;

        _headline.Text = answer.Headline;
        _look.Text = answer.LookLine;
        _look.TextColor = Color.FromArgb("#F2C14E");
        _detail.Text = answer.DetailLine;
        _note.Text = answer.Note;
        _status.Text = session.StatusLine;
        // PointPage picks its target from session.Satellites, so the button also needs at least
        // one satellite.
        _point.IsEnabled = answer.Sight is not null && session.Satellites.Count > 0;

        _reminded = false;
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        var sight = _session?.Answer.Sight;
        if (sight is null)
        {
            _countdown.Text = "";
            return;
        }

        // Called by the timer every 15 seconds and after each load, so the text can lag the clock
        // by up to 15 seconds.
        _countdown.Text = ViewingCopy.Countdown(DateTime.UtcNow, sight);

        // One coarse check here, using the same time the code saves.
        if (AppSettings.Load().Remind && !_reminded &&
            DateTime.UtcNow >= ViewingCopy.RemindAt(sight) &&
            DateTime.UtcNow <= sight.EndUtc)
        {
            // The alert fires only on a tick that falls between RemindAt(sight) and sight.EndUtc;
            // setting the flag first keeps later ticks inside that window from showing it again.
            _reminded = true;
            DisplayAlertAsync(
                "Starlink",
                _headline.Text + "\n" + _look.Text,
                "OK");
        }
    }

    private void ScheduleReminder(AppSettings settings)
    {
        var reminder = new PassReminder();
        // Cancel runs before the checks so that a reminder from an earlier load is dropped even
        // when this load schedules none.
        reminder.Cancel();

        if (!settings.Remind || _session?.Answer.Sight is not { } sight)
        {
            return;
        }

        var when = ViewingCopy.RemindAt(sight);
        // A reminder time already past is not scheduled; UpdateCountdown still alerts while the
        // window is open.
        if (when <= DateTime.UtcNow)
        {
            return;
        }

        // The title is "Starlink train" and the words are the front
        // door's, even if the prediction change meanwhile.
        reminder.Schedule(when, "Starlink train", _session.Answer.Headline + ". " + _session.Answer.LookLine);
    }

    private static async Task<Observer?> LocateAsync(AppSettings settings)
    {
        if (settings.TypedLocation)
        {
            // A typed location always uses altitude 0.
            return new Observer(settings.Latitude, settings.Longitude, 0);
        }

        try
        {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
            {
                // The user is asked only when the permission is not already granted.
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }
            if (status != PermissionStatus.Granted)
            {
                return null;
            }

            // Medium accuracy with a 12-second timeout; no fix gives null, which becomes a null
            // Observer.
            var location = await Geolocation.GetLocationAsync(
                new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(12)));

            // A missing or non-finite altitude, such as NaN, becomes 0 metres.
            return location is null
                ? null
                : new Observer(
                    location.Latitude,
                    location.Longitude,
                    location.Altitude is double altitude && double.IsFinite(altitude) ? altitude : 0);
        }
        catch (Exception ex) when (
            ex is PermissionException or FeatureNotSupportedException)
        {
            // Any failure ends as null instead of an exception, so LoadAsync still goes on to
            // SkyLoader.
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// All these labels share the light text colour and word wrapping; only size and weight vary.
    /// </summary>
    private static Label MakeLabel(double size, bool bold) => new()
    {
        TextColor = Color.FromArgb("#F7F3E8"),
        FontSize = size,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
        LineBreakMode = LineBreakMode.WordWrap,
    };

    private static Button MakeButton(string text) => new()
    {
        Text = text,
        TextColor = Color.FromArgb("#F7F3E8"),
        BackgroundColor = Color.FromArgb("#1C2438"),
        FontSize = 18,
        HeightRequest = 52,
        CornerRadius = 8,
        Padding = new Thickness(16, 8),
    };
}
