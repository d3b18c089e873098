/*
 * Turns one recent launch and one upcoming launch into a single front-screen answer: whether a
 * pass is worth going out for, when it is, where to look and what caveats apply. Compose looks for
 * the earliest qualifying pass of the recent launch first and only then of the upcoming one. If
 * neither has one, it builds an explanation from the recent launch's shape and empty reason. Worth
 * decides which passes qualify, and When and Clock turn UTC times into local phrases for the given
 * zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StarLink;

public sealed record LaunchWatch(
    string Name,
    DateTime LaunchUtc,
    TrainShape Shape,
    bool Stack,
    double StringMinutes,
    DateTime ElementEpochUtc,
    IReadOnlyList<TrainSight> Sights,
    EmptyReason Reason,
    IReadOnlyList<OrbitalElements>? Elements = null);

public sealed record ViewingAnswer(
    string Headline,
    string LookLine,
    string DetailLine,
    string Note,
    TrainSight? Sight,
    bool WorthGoingOut);

public static class ViewingCopy
{
    /// <summary>Up at least this high the train is clearly worth going out for.</summary>
    public const double WorthElevationDeg = 30;

    /// <summary>One pass you can actually point a finger at.</summary>
    public static bool Worth(TrainSight sight, TrainShape shape, double minimumElevationDeg) =>
        shape != TrainShape.Scattered
        && sight.PeakElevationDeg >= Math.Max(WorthElevationDeg, minimumElevationDeg);

    /// <summary>
    /// The one answer for the front screen. A pass of the newest train that is already up
    /// always wins, even in the small hours; if a launch is still on the way and there is
    /// nothing happening now, say when that is instead.
    /// </summary>
    public static ViewingAnswer Compose(
        LaunchWatch? recent,
        LaunchWatch? upcoming,
        DateTime nowUtc,
        TimeZoneInfo zone,
        double minimumElevationDeg)
    {
        // The recent launch is tried first, so its pass wins even when the upcoming launch has an
        // earlier one.
        var today = FirstWorth(recent, nowUtc, minimumElevationDeg);
        if (recent is not null && today is not null)
            return Describe(recent, today, nowUtc, zone, predicted: false);

        var future = FirstWorth(upcoming, nowUtc, minimumElevationDeg);
        if (upcoming is not null && future is not null)
            return Describe(upcoming, future, nowUtc, zone, predicted: true);

        // With no pass, the look and detail lines stay empty, Sight is null, and the explanation
        // goes in the note.
        var headline = "Nothing worth going out for.";
        var detail = Explain(recent, upcoming, nowUtc, zone);
        return new ViewingAnswer(headline, "", "", detail, null, false);
    }

    /// <summary>Minutes to a pass, in words for the detail screen.</summary>
    public static string Countdown(DateTime nowUtc, TrainSight sight)
    {
        // Both ends are inclusive, so a pass counts as up at exactly its start or end instant.
        if (nowUtc >= sight.StartUtc && nowUtc <= sight.EndUtc)
            return "It is up now.";
        if (nowUtc > sight.EndUtc)
            return "That pass has ended.";

        var away = sight.StartUtc - nowUtc;
        // For 1 h 30 m 40 s, hours is 1 and Minutes is 30, giving "Starts in 1 hour 30 minutes.";
        // the seconds are dropped.
        if (away.TotalHours >= 1)
        {
            var hours = (int)away.TotalHours;
            int minutes = away.Minutes;
            return minutes == 0
                ? $"Starts in {hours} {Plural(hours, "hour")}."
                : $"Starts in {hours} {Plural(hours, "hour")} {minutes} {Plural(minutes, "minute")}.";
        }

        // Under an hour, the time rounds to the nearest minute with a floor of 1, so 20 seconds
        // away reads "1 minute" and 59 m 40 s reads "60 minutes".
        int mins = Math.Max(1, (int)Math.Round(away.TotalMinutes, MidpointRounding.AwayFromZero));
        return $"Starts in {mins} {Plural(mins, "minute")}.";
    }

    /// <summary>Fifteen minutes of warning.</summary>
    public static DateTime RemindAt(TrainSight sight) =>
        sight.StartUtc - TimeSpan.FromMinutes(15);

    /// <summary>
    /// Of the passes that survive the filters, the one with the earliest start is returned, or null
    /// if none survive.
    /// </summary>
    private static TrainSight? FirstWorth(LaunchWatch? watch, DateTime nowUtc, double minimumElevationDeg)
    {
        if (watch is null) return null;
        // Keeps passes that have not yet ended, so one already in progress can still be chosen,
        // and that start at or after launch, since the pre-launch stack's elements can place
        // passes earlier than the satellites exist; such a pass must not hide the later ones.
        return watch.Sights
            .Where(sight => sight.EndUtc > nowUtc && sight.StartUtc >= watch.LaunchUtc)
            .Where(sight => Worth(sight, watch.Shape, minimumElevationDeg))
            .OrderBy(sight => sight.StartUtc)
            .FirstOrDefault();
    }

    private static ViewingAnswer Describe(
        LaunchWatch watch,
        TrainSight sight,
        DateTime nowUtc,
        TimeZoneInfo zone,
        bool predicted)
    {
        var when = When(sight.StartUtc, nowUtc, zone);
        var look = LookDirection.Sentence(sight.PeakAzimuthDeg, sight.PeakElevationDeg);

        // The pass length is rounded half away from zero, with at least one minute.
        var minutes = Math.Max(1,
            (int)Math.Round((sight.EndUtc - sight.StartUtc).TotalMinutes, MidpointRounding.AwayFromZero));
        // A train still published as a stack gets the stack sentence whatever its shape.
        var shape = watch.Stack
            ? "Still published as one stack, so the satellites are together."
            : ShapeSentence(watch.Shape, watch.StringMinutes);
        var detail = $"{watch.Name}, {Launched(watch.LaunchUtc, nowUtc)}. Up for about {minutes} {Plural(minutes, "minute")}. {shape}";

        var caveats = new List<string>();
        // The predicted caveat and the stack caveat never appear together.
        if (predicted)
            caveats.Add("Predicted from the pre-launch stack. The real line can shift by a few minutes.");
        else if (watch.Stack)
            caveats.Add("Individuals are not listed yet.");

        // Element sets older than 12 hours add a caveat; an age of 30.5 hours rounds to 31.
        var age = nowUtc - watch.ElementEpochUtc;
        if (age > TimeSpan.FromHours(12))
        {
            var hours = Math.Max(1, (int)Math.Round(age.TotalHours, MidpointRounding.AwayFromZero));
            caveats.Add($"These orbits are {hours} hours old, so this is a rough guess.");
        }

        // The headline is the When phrase. The note joins the caveats and is empty when there are
        // none.
        return new ViewingAnswer(when, look, detail, string.Join(" ", caveats), sight, true);
    }

    private static string Explain(LaunchWatch? recent, LaunchWatch? upcoming, DateTime nowUtc, TimeZoneInfo zone)
    {
        var parts = new List<string>();

        // Only the first matching branch is used, so a Scattered shape is reported ahead of any
        // EmptyReason.
        if (recent is null)
            parts.Add("No recent Starlink launch is in the window you set.");
        else if (recent.Shape == TrainShape.Scattered)
            parts.Add($"{recent.Name} has spread out and is no longer a line.");
        else if (recent.Reason == EmptyReason.Daylight)
            parts.Add("The sky is still too bright.");
        else if (recent.Reason == EmptyReason.Shadow)
            parts.Add("They pass through Earth's shadow.");
        else if (recent.Reason == EmptyReason.Low)
            parts.Add("They stay too low.");
        else if (recent.Reason == EmptyReason.Missing)
            parts.Add($"Orbits for {recent.Name} are not posted yet.");
        else if (recent.Sights.Count > 0)
            parts.Add("The next pass stays too low to be worth going out.");
        else
            parts.Add("No visible pass in the next three nights.");

        // The upcoming launch time is lowercased to fit mid-sentence, for example "launches
        // tonight 7:02 pm".
        if (upcoming is not null)
            parts.Add($"{DisplayName(upcoming)} launches {When(upcoming.LaunchUtc, nowUtc, zone).ToLowerInvariant()}.");

        return string.Join(" ", parts);
    }

    private static string DisplayName(LaunchWatch watch) => watch.Name;

    private static string ShapeSentence(TrainShape shape, double minutes)
    {
        // A string length of 0.4 minutes still shows as "1 minute".
        int rounded = Math.Max(1, (int)Math.Round(minutes, MidpointRounding.AwayFromZero));
        var span = $"{rounded} {Plural(rounded, "minute")}";
        // Scattered, and any shape not listed, falls to the default sentence.
        return shape switch
        {
            TrainShape.Tight => $"A tight string, about {span} long.",
            TrainShape.Line => $"Still a line, about {span} long.",
            TrainShape.Spreading => $"Spreading out, about {span} from first to last.",
            _ => "They have spread out.",
        };
    }

    // "Tonight 7:02 pm" / "Tomorrow morning 5:40 am" / "Saturday 7:02 pm"
    public static string When(DateTime utc, DateTime nowUtc, TimeZoneInfo zone)
    {
        // SpecifyKind makes both inputs be read as UTC whatever Kind they carry.
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone);
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), zone);
        var clock = Clock(local);

        // "Tonight" covers times from 4 pm onward and times before 5 am on today's local date, so
        // 1:30 am today still reads as tonight.
        if (local.Date == today.Date && (local.Hour >= 16 || local.Hour < 5))
            return $"Tonight {clock}";
        if (local.Date == today.Date)
            return $"Today {clock}";
        // At 11 pm, a pass at 1 am the next local day reads "Tomorrow morning 1:00 am".
        if (local.Date == today.Date.AddDays(1) && local.Hour < 12)
            return $"Tomorrow morning {clock}";
        if (local.Date == today.Date.AddDays(1))
            return $"Tomorrow {clock}";

        // Any other date gets only a weekday name, and that includes dates in the past. DayOfWeek
        // counts from Sunday as 0, which matches the array order.
        return $"{Weekdays[(int)local.DayOfWeek]} {clock}";
    }

    private static readonly string[] Weekdays =
        ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

    public static string Clock(DateTime local)
    {
        // Hour 0 shows as 12 am and hour 13 as 1 pm. Minutes are padded to two digits, as in 7:02.
        int hour = local.Hour % 12;
        if (hour == 0) hour = 12;
        var suffix = local.Hour >= 12 ? "pm" : "am";
        return $"{hour}:{local.Minute:00} {suffix}";
    }

    private static string Launched(DateTime launchUtc, DateTime nowUtc)
    {
        if (launchUtc > nowUtc)
            return "not launched yet";
        // Only whole elapsed days count, so 1.9 days reads "1 day ago" and anything under 24 hours
        // reads "launched today".
        int days = (int)Math.Floor((nowUtc - launchUtc).TotalDays);
        return days <= 0 ? "launched today" : $"launched {days} {Plural(days, "day")} ago";
    }

    /// <summary>
    /// Only a count of exactly 1 is singular, so 0 reads "0 minutes".
    /// </summary>
    private static string Plural(int count, string word) => count == 1 ? word : word + "s";
}
