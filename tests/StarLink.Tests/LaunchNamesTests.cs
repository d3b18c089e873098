/*
 * Tests LaunchNames on its own. TryGroup reads group numbers from launch names, Parse keeps group
 * launches from a results body, and NewestSuccessful and NextUpcoming pick which launches to
 * watch. Now is fixed, so day windows give exact answers.
 */
namespace StarLink.Tests;

/// <summary>Finding a launch's group and choosing the launches to watch.</summary>
public sealed class LaunchNamesTests
{
    private static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every listing shares one group name; only id, time and status vary, so only those can decide
    /// the picks.
    /// </summary>
    private static LaunchListing Launch(string id, double daysFromNow, string status) =>
        new(id, "Falcon 9 | Starlink Group 6-1", Now.AddDays(daysFromNow), status);

    [Theory]
    [InlineData("Falcon 9 Block 5 | Starlink Group 17-35", true)]
    [InlineData("falcon 9 | STARLINK group 17 - 35 (rideshare)", true)]
    [InlineData("Falcon 9 | Transporter-12", false)]
    public void TryGroup_finds_the_group_anywhere_in_the_name(string name, bool found)
    {
        // Matching ignores case, allows spaces around the hyphen and allows text after it.
        Assert.Equal(found, LaunchNames.TryGroup(name, out var shell, out var number));
        // When nothing is found, both out values are zero.
        Assert.Equal(found ? (17, 35) : (0, 0), (shell, number));
    }

    [Theory]
    [InlineData("")]
    [InlineData("<html>busy</html>")]
    [InlineData("""{"detail":"throttled"}""")]
    public void Parse_gives_nothing_for_a_body_without_results(string body) =>
        Assert.Empty(LaunchNames.Parse(body));

    [Fact]
    public void Parse_keeps_group_launches_and_reads_their_time_as_UTC()
    {
        var listings = LaunchNames.Parse("""
            {"results":[
              {"id":"1","name":"Falcon 9 | Starlink Group 17-35","net":"2026-03-01T02:30:00+02:00","status":{"name":"Launch Successful"}},
              {"id":"2","name":"Falcon 9 | Bandwagon-4","net":"2026-03-02T00:00:00Z","status":{"name":"Launch Successful"}}]}
            """);

        // Bandwagon has no group in its name, so only the first listing is kept.
        var listing = Assert.Single(listings);
        // 02:30 at +02:00 is 00:30 UTC.
        Assert.Equal(new LaunchListing("1", "Falcon 9 | Starlink Group 17-35",
            new DateTime(2026, 3, 1, 0, 30, 0, DateTimeKind.Utc), "Launch Successful"), listing);
        // Record equality on DateTime ignores Kind, so Utc is checked on its own.
        Assert.Equal(DateTimeKind.Utc, listing.NetUtc.Kind);
    }

    [Fact]
    public void NewestSuccessful_takes_the_newest_success_inside_the_days()
    {
        var listings = new[]
        {
            Launch("old", -15, "Launch Successful"),
            Launch("newest", -2, "Launch Successful"),
            Launch("failed", -1, "Launch Failure"),
            Launch("partial", -1.5, "Launch was a Partial Failure"),
            Launch("older", -5, "Launch Successful"),
        };

        // Failures and partial failures never count, the 15-day-old launch is outside 14 days, and
        // −2 days is newer than −5.
        Assert.Equal("newest", LaunchNames.NewestSuccessful(listings, Now, 14)?.Id);
        // Within one day only the failure remains, so there is no pick.
        Assert.Null(LaunchNames.NewestSuccessful(listings, Now, 1));
    }

    [Fact]
    public void NextUpcoming_takes_the_soonest_future_launch_that_has_not_failed()
    {
        var listings = new[]
        {
            Launch("past", -1, "Go for Launch"),
            Launch("failed", 0.5, "Launch Failure"),
            Launch("later", 3, "To Be Confirmed"),
            Launch("soonest", 1, "Go for Launch"),
        };

        // Past and failed launches are dropped, and the 1-day launch beats the 3-day one, though
        // it comes later in the array.
        Assert.Equal("soonest", LaunchNames.NextUpcoming(listings, Now)?.Id);
    }
}
