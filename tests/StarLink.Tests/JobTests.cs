/*
 * Runs each job end to end through Stand, whose Phone takes scripted commands ("tap", "set",
 * "wait", "face") and returns one text screen per command. Tests read the last screen or count
 * back from the end. Stand keeps storage and data folders, WriteLaunch writes launch and orbit
 * feeds of a chosen age, and TypeLocation gives the commands that enter a location. After Dispose,
 * Phone still runs, but the feeds can no longer be reached, while saved copies stay on disk.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StarLink.Tests;

/// <summary>One test a job, each through the pages as stubs/Phone joins them.</summary>
public sealed class JobTests
{
    [Fact]
    public void Location_without_GPS_asks_for_one()
    {
        using var stand = new Stand();
        // No location has been typed, so the front page is seen with nothing set.
        var front = stand.Phone().Last();

        Assert.Contains("Location needed", front);
        // Point me stays disabled until a location exists.
        Assert.Contains("[Point me] (disabled)", front);
    }

    [Fact]
    public void Settings_refuse_a_bad_latitude_store_a_good_one_and_cancel_nothing()
    {
        using var stand = new Stand();
        var preferences = Path.Combine(stand.Storage, "preferences.json");

        // 95 is outside the ranges the alert names, so Save shows the alert instead of leaving
        // Settings.
        var refused = stand.Phone("tap Settings", "set 4 on", "set 5 95", "set 6 10", "tap Save");
        // The second-last screen is the alert, and the last shows the page returning to Settings
        // after OK.
        Assert.StartsWith("alert: Location ====\nLatitude is -90 to 90. Longitude is -180 to 180.\n[OK]", refused[^2]);
        Assert.StartsWith("Settings", refused[^1]);
        // A refused save writes no preferences file at all.
        Assert.False(File.Exists(preferences));

        var saved = stand.Phone(Stand.TypeLocation(new Observer(47.5, 8.25, 0))).Last();
        Assert.StartsWith("MainPage", saved);
        // The position is shown to two decimals.
        Assert.Contains("You are at 47.50°, 8.25°.", saved);

        // The file from the good save is kept, so Cancel can be compared byte for byte against it.
        var before = File.ReadAllText(preferences);
        var cancelled = stand.Phone("tap Settings", "set 1 35", "set 5 -12", "tap Cancel").Last();
        Assert.StartsWith("MainPage", cancelled);
        Assert.Equal(before, File.ReadAllText(preferences));
    }

    [Fact]
    public void Front_page_answers_from_the_feeds()
    {
        using var stand = new Stand();
        var now = DateTime.UtcNow;
        // WriteLaunch returns the train with orbits three hours old; ObserverWithSight chooses an
        // observer who can see one of its passes.
        var observer = Stand.ObserverWithSight(stand.WriteLaunch(now, TimeSpan.FromHours(3)), now);

        var front = stand.Phone(Stand.TypeLocation(observer)).Last();

        Assert.Contains($"Orbits are 3 hours old. You are at {observer.LatitudeDeg:0.00}°, {observer.LongitudeDeg:0.00}°.", front);
        Assert.DoesNotContain("Can't reach the launch feed", front);
        Assert.DoesNotContain("Location needed", front);
        // The launch listing that WriteLaunch writes is read back here as the front page's detail
        // line.
        Assert.Contains("Starlink Group 10-25, launched 2 days ago.", front);
    }

    [Fact]
    public void Refresh_downloads_past_the_cache()
    {
        using var stand = new Stand();
        var now = DateTime.UtcNow;
        // The first orbits are five hours old and are cached by entering the location.
        stand.WriteLaunch(now, TimeSpan.FromHours(5));
        stand.Phone(Stand.TypeLocation(new Observer(40, -100, 0)));
        // The feed now holds one-hour-old orbits, but the two-hour cache would still answer with
        // the old ones.
        stand.WriteLaunch(now, TimeSpan.FromHours(1));

        // Screens come in order: the one before the refresh lands, then the one after.
        var screens = stand.Phone("tap Refresh");

        Assert.Contains("Orbits are 5 hours old.", screens[0]);
        Assert.Contains("Orbits are 1 hours old.", screens[1]);
    }

    [Fact]
    public void Without_the_feed_the_saved_copy_answers_or_the_page_says_so()
    {
        using var stand = new Stand();
        stand.WriteLaunch(DateTime.UtcNow, TimeSpan.FromHours(3));
        stand.Phone(Stand.TypeLocation(new Observer(40, -100, 0)));
        // From here the feed cannot be reached, but the copy saved by the first visit stays on
        // disk.
        stand.Dispose();

        var saved = stand.Phone("tap Refresh").Last();
        // Refresh fails but falls back to the saved orbits, with no error line.
        Assert.Contains("Orbits are 3 hours old. You are at 40.00°, -100.00°.", saved);
        Assert.DoesNotContain("Can't reach the launch feed", saved);

        using var never = new Stand();
        never.Dispose();
        // This stand never fetched, so there is neither a feed nor a saved copy.
        var nothing = never.Phone(Stand.TypeLocation(new Observer(40, -100, 0))).Last();
        Assert.Contains("Can't reach the launch feed", nothing);
        Assert.Contains("No saved orbits. You are at 40.00°, -100.00°.", nothing);
    }

    [Fact]
    public void Point_me_turns_toward_the_train_and_closes()
    {
        using var stand = new Stand();
        var now = DateTime.UtcNow;
        var train = stand.WriteLaunch(now, TimeSpan.FromHours(3));
        var observer = Stand.ObserverWithSight(train, now);
        // One satellite of the train has already come down.
        File.WriteAllText(Path.Combine(stand.Data, "sup", "starlink-g10-25.json"),
            JsonSerializer.Serialize(train.Append(train[0] with { Name = "STARLINK-DOWN", Bstar = 2 })));

        // One screen per command, so counting from the end: ^5 is after the first wait, ^4 after
        // Close, ^1 after the last wait.
        var screens = stand.Phone([.. Stand.TypeLocation(observer), "tap Point me", "wait 3", "tap Close",
            "face 90", "tap Point me", "wait 3"]);

        var point = screens[^5];
        Assert.StartsWith("Point me", point);
        Assert.Matches(@"Look [a-z-]+, .*\d+°", point);
        Assert.Contains("This device has no compass.", point);
        // The screen-kept-on line shows on Point me and must be gone once it closes.
        Assert.Contains("(the screen is kept on)", point);
        Assert.StartsWith("MainPage", screens[^4]);
        Assert.DoesNotContain("kept on", screens[^4]);
        // Facing east turns the arrow a quarter turn back, and the compass has its own caveat.
        Assert.InRange(Angle.Wrap360(Turn(point) - Turn(screens[^1])), 87, 93);
        Assert.Contains("The arrow uses the phone compass, which is magnetic", screens[^1]);
    }

    [Fact]
    public void Countdown_tells_the_time_to_the_pass_and_reminds_once()
    {
        using var stand = new Stand();
        var now = DateTime.UtcNow;
        // TwilightOverhead returns a node and an observer, and the feed is written again with that
        // node.
        var (node, observer) = Stand.TwilightOverhead(stand.WriteLaunch(now, TimeSpan.FromHours(3)), now);
        stand.WriteLaunch(now, TimeSpan.FromHours(3), node);

        // Settings is already open from the earlier tap, so the first command of TypeLocation is
        // skipped; "wait 16" lets time pass toward the pass.
        var screens = stand.Phone(["tap Settings", "set 3 on", .. Stand.TypeLocation(observer)[1..], "wait 16"]);

        var front = screens[^1];
        Assert.Matches(@"Starts in \d+ minutes?\.|It is up now\.", front);
        Assert.Contains("[Point me]\n", front);
        // Exactly one screen of the whole run may be the reminder alert.
        var reminder = Assert.Single(screens, screen => screen.StartsWith("alert: Starlink ===="));
        Assert.Contains(front.Split('\n')[4], reminder);
    }

    /// <summary>The arrow's turn on a Point me screen, in degrees.</summary>
    private static double Turn(string screen) =>
        double.Parse(Regex.Match(screen, @"turned (\d+)°").Groups[1].Value, CultureInfo.InvariantCulture);
}
