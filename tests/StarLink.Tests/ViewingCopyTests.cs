/*
 * Tests ViewingCopy's wording of the front page, with a fixed noon Tuesday in UTC and a 20° floor.
 * Compose chooses a sight from a recent and an upcoming launch and builds the headline, look,
 * detail and note lines. Countdown and When word the time left and the day of the pass. The
 * helpers build sights and launch watches by hours from Now.
 */
namespace StarLink.Tests;

/// <summary>The words on the front page.</summary>
public sealed class ViewingCopyTests
{
    private static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc); // a Tuesday

    /// <summary>
    /// Times are start, two minutes later, and four minutes later, so every sight is up for four
    /// minutes; the peak is 45° unless given.
    /// </summary>
    private static TrainSight Sight(double hoursFromNow, double peak = 45) =>
        new(Now.AddHours(hoursFromNow), Now.AddHours(hoursFromNow).AddMinutes(2), Now.AddHours(hoursFromNow).AddMinutes(4),
            200, 250, peak, 3);

    /// <summary>
    /// A negative launchedHoursAgo puts the launch in the future; orbits default to two hours old.
    /// </summary>
    private static LaunchWatch Watch(string name, double launchedHoursAgo, TrainShape shape = TrainShape.Tight,
        EmptyReason reason = EmptyReason.None, double orbitsHoursOld = 2, params TrainSight[] sights) =>
        new(name, Now.AddHours(-launchedHoursAgo), shape, false, 2, Now.AddHours(-orbitsHoursOld), sights, reason);

    private static ViewingAnswer Compose(LaunchWatch? recent, LaunchWatch? upcoming) =>
        ViewingCopy.Compose(recent, upcoming, Now, TimeZoneInfo.Utc, 20);

    [Fact]
    public void A_worthwhile_pass_of_the_recent_train_wins()
    {
        // The 25° sight comes first but is not worthwhile, so the 45° sight at 9 pm is chosen.
        var recent = Watch("Starlink Group 6-1", 50, sights: [Sight(8, peak: 25), Sight(9)]);
        // The upcoming train's earlier pass loses, because the recent train has a worthwhile one.
        var upcoming = Watch("Starlink Group 6-2", -1, sights: [Sight(2)]);

        var answer = Compose(recent, upcoming);

        Assert.Equal(recent.Sights[1], answer.Sight);
        Assert.Equal("Tonight 9:00 pm", answer.Headline);
        Assert.Equal("Look west-southwest, halfway up the sky, about 45°.", answer.LookLine);
        Assert.Equal("Starlink Group 6-1, launched 2 days ago. Up for about 4 minutes. A tight string, about 2 minutes long.",
            answer.DetailLine);
        Assert.Equal("", answer.Note);
    }

    [Fact]
    public void An_upcoming_trains_pass_counts_only_from_its_launch()
    {
        // The launch is three hours away and the pass two hours away, before the launch, so it
        // does not count.
        var before = Compose(null, Watch("Starlink Group 6-2", -3, sights: [Sight(2)]));
        Assert.Null(before.Sight);

        var after = Compose(null, Watch("Starlink Group 6-2", -1, sights: [Sight(2)]));
        Assert.NotNull(after.Sight);
        // A pass after an upcoming launch is chosen but flagged as a pre-launch guess.
        Assert.StartsWith("Predicted from the pre-launch stack.", after.Note);
        Assert.Contains("not launched yet", after.DetailLine);

        // The second sight, at five hours, is after the launch, so it is chosen over the earlier
        // one.
        var later = Compose(null, Watch("Starlink Group 6-2", -3, sights: [Sight(2), Sight(5)]));
        Assert.Equal(Sight(5), later.Sight);
    }

    [Fact]
    public void Orbits_older_than_twelve_hours_add_a_caveat()
    {
        // The caveat starts only past 12 hours: 13 gets it, 12 does not.
        Assert.Equal("These orbits are 13 hours old, so this is a rough guess.",
            Compose(Watch("G", 50, orbitsHoursOld: 13, sights: [Sight(1)]), null).Note);
        Assert.Equal("", Compose(Watch("G", 50, orbitsHoursOld: 12, sights: [Sight(1)]), null).Note);
    }

    [Theory]
    [InlineData(TrainShape.Scattered, EmptyReason.None, false, "G has spread out and is no longer a line.")]
    [InlineData(TrainShape.Tight, EmptyReason.Daylight, false, "The sky is still too bright.")]
    [InlineData(TrainShape.Tight, EmptyReason.Shadow, false, "They pass through Earth's shadow.")]
    [InlineData(TrainShape.Tight, EmptyReason.Low, false, "They stay too low.")]
    [InlineData(TrainShape.Tight, EmptyReason.Missing, false, "Orbits for G are not posted yet.")]
    [InlineData(TrainShape.Tight, EmptyReason.None, true, "The next pass stays too low to be worth going out.")]
    [InlineData(TrainShape.Tight, EmptyReason.None, false, "No visible pass in the next three nights.")]
    public void An_empty_answer_says_why(TrainShape shape, EmptyReason reason, bool lowSight, string why)
    {
        // A sight peaking at 25° exists but is not worth going out for; otherwise the list is
        // empty and the reason explains why.
        var answer = Compose(Watch("G", 50, shape, reason, sights: lowSight ? [Sight(3, peak: 25)] : []), null);

        Assert.Equal(("Nothing worth going out for.", why), (answer.Headline, answer.Note));
        Assert.False(answer.WorthGoingOut);
    }

    [Fact]
    public void Without_a_recent_launch_the_upcoming_launch_time_is_given() =>
        Assert.Equal("No recent Starlink launch is in the window you set. Starlink Group 6-2 launches tomorrow morning 3:00 am.",
            Compose(null, Watch("Starlink Group 6-2", -15)).Note);

    [Theory]
    [InlineData(0, "It is up now.")]
    [InlineData(4, "It is up now.")]
    [InlineData(4.5, "That pass has ended.")]
    [InlineData(-119.67, "Starts in 1 hour 59 minutes.")]
    [InlineData(-120, "Starts in 2 hours.")]
    [InlineData(-0.33, "Starts in 1 minute.")]
    public void Countdown(double minutesAfterStart, string words) =>
        Assert.Equal(words, ViewingCopy.Countdown(Sight(0).StartUtc.AddMinutes(minutesAfterStart), Sight(0)));

    [Theory]
    [InlineData(1, 2, "Tonight 2:00 am")]
    [InlineData(9, 10, "Today 10:00 am")]
    [InlineData(9, 16, "Tonight 4:00 pm")]
    [InlineData(9, 24 + 11, "Tomorrow morning 11:00 am")]
    [InlineData(9, 24 + 12, "Tomorrow 12:00 pm")]
    [InlineData(9, 48 + 0.5, "Thursday 12:30 am")]
    public void When_names_the_day(double nowHour, double passHour, string words)
    {
        // Hours count from Tuesday midnight: 2 am after 1 am is still "Tonight", 4 pm after 9 am
        // is "Tonight", 11 am next day is "Tomorrow morning", noon next day is "Tomorrow", and
        // 00:30 two days on is named by weekday.
        var midnight = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal(words, ViewingCopy.When(midnight.AddHours(passHour), midnight.AddHours(nowHour), TimeZoneInfo.Utc));
    }
}
