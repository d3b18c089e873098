using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace StarLink;

/// <summary>
/// Rotates a big arrow toward the satellite with the highest elevation at the
/// call time, as seen right now, and keeps the screen awake. A few degrees of
/// magnetic variation are acceptable: the arrow is the tonight page, not the
/// astronomy.
/// </summary>
public sealed class PointPage : ContentPage
{
    /// <summary>
    /// Arrow page for the highest satellite; it needs Observer and a non-empty Satellites list from
    /// the session.
    /// </summary>
    private readonly SkySession _session;
    private readonly Label _arrow;
    private readonly Label _where;
    private readonly Label _caveat;

    /// <summary>
    /// Written on the sensor thread, read on the main thread in ApplyArrow.
    /// </summary>
    private double _heading;
    /// <summary>
    /// NaN until the first recompute succeeds, so the arrow stays unrotated instead of pointing at
    /// 0°.
    /// </summary>
    private double _azimuth = double.NaN;
    /// <summary>
    /// 0 or 1, swapped with Interlocked as a guard against overlapping recomputes.
    /// </summary>
    private int _busy;
    private bool _alive = true;

    public PointPage(SkySession session)
    {
        _session = session;
        Title = "Point me";
        BackgroundColor = Color.FromArgb("#0B1020");

        _arrow = new Label
        {
            Text = "▲",
            TextColor = Color.FromArgb("#F2C14E"),
            FontSize = 120,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        _where = new Label
        {
            TextColor = Color.FromArgb("#F7F3E8"),
            FontSize = 28,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        _caveat = new Label
        {
            Text = "The arrow uses the phone compass, which is magnetic, " +
                   "so it can be several degrees off.",
            TextColor = Color.FromArgb("#C5CBD6"),
            FontSize = 16,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        var close = new Button
        {
            Text = "Close",
            TextColor = Color.FromArgb("#F7F3E8"),
            BackgroundColor = Color.FromArgb("#1C2438"),
            HeightRequest = 52,
            FontSize = 18,
        };
        close.Clicked += async (_, _) => await Navigation.PopAsync();

        Content = new VerticalStackLayout
        {
            Padding = new Thickness(22, 28),
            Spacing = 18,
            VerticalOptions = LayoutOptions.Center,
            Children = { _arrow, _where, _caveat, close },
        };
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        DeviceDisplay.KeepScreenOn = true;
        // Reset on each appearing, since OnDisappearing clears it and stops the timer.
        _alive = true;

        // Not every device has a compass, and a denied or absent sensor must not
        // stop the screen from working: the words are still on it.
        if (Compass.Default.IsSupported)
        {
            Compass.Default.ReadingChanged += OnCompass;
            try { Compass.Default.Start(SensorSpeed.UI); }
            catch (Exception)
            {
                _caveat.Text = "This device has no compass reading. Use the direction words.";
            }
        }
        else
        {
            _caveat.Text = "This device has no compass. Use the direction words.";
        }

        // The timer stops itself on the first tick after the page disappears, returning false.
        Dispatcher.StartTimer(TimeSpan.FromSeconds(2), () =>
        {
            if (!_alive)
            {
                return false;
            }
            // Not awaited; overlap is handled by the _busy flag, and errors are swallowed inside.
            RefreshLookAsync();
            return true;
        });

        RefreshLookAsync();
    }

    protected override void OnDisappearing()
    {
        _alive = false;
        DeviceDisplay.KeepScreenOn = false;

        if (Compass.Default.IsSupported)
        {
            Compass.Default.ReadingChanged -= OnCompass;
            try { Compass.Default.Stop(); }
            catch (Exception) { /* stopping an idle sensor is not an error */ }
        }

        base.OnDisappearing();
    }

    private void OnCompass(object? sender, CompassChangedEventArgs e)
    {
        _heading = e.Reading.HeadingMagneticNorth;
        MainThread.BeginInvokeOnMainThread(ApplyArrow);
    }

    private async Task RefreshLookAsync()
    {
        // One recompute at a time; readings that arrive between two seconds
        // simply wait for the next tick.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            return;
        }

        try
        {
            var now = DateTime.UtcNow;

            LookSample? best = null;
            foreach (var satellite in _session.Satellites)
            {
                // Each satellite is propagated off the UI thread at the same instant, so all
                // samples compare at one time.
                LookSample sample;
                // A decayed satellite has no position now; it is passed over, not allowed to end
                // the recompute for the others.
                try { sample = await Task.Run(() => Propagator.At(satellite, _session.Observer, now)); }
                catch (InvalidOperationException) { continue; }
                // Strictly greater, so on a tie the earlier satellite in the list wins.
                if (best is null || sample.ElevationDeg > best.Value.ElevationDeg)
                {
                    best = sample;
                }
            }

            // Nothing is shown for an empty list or after the page has gone.
            if (best is null || !_alive)
            {
                return;
            }

            var look = best.Value;
            _azimuth = look.AzimuthDeg;
            var sentence = LookDirection.Sentence(look.AzimuthDeg, look.ElevationDeg);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _where.Text = sentence;
                ApplyArrow();
            });
        }
        catch (Exception)
        {
            // A failed recompute leaves the last arrow on screen.
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private void ApplyArrow()
    {
        if (double.IsNaN(_azimuth))
        {
            return;
        }
        // Screen rotation is the target bearing minus the heading, wrapped to 0–360. Example:
        // azimuth 30, heading 350 gives 40.
        _arrow.Rotation = Angle.Wrap360(_azimuth - _heading);
    }
}
