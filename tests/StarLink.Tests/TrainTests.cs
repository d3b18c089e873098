namespace StarLink.Tests;

/// <summary>A train's shape, and the search for its passes over arc, Sun and shadow functions written here.</summary>
public sealed class TrainTests
{
    private static readonly DateTime From = new(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly Observer Here = new(50, 10, 0);

    [Fact]
    public void StringMinutes_measures_across_the_seam_and_is_zero_for_one()
    {
        // 359 to 1 degree is 2 degrees of a 96-minute orbit.
        Assert.Equal(2.0 / 360 * 96, TrainShapeMath.StringMinutes([1, 359, 0.5], 15), 9);
        // A single satellite has no spread.
        Assert.Equal(0, TrainShapeMath.StringMinutes([42], 15));
    }

    /// <summary>
    /// Under 3 minutes is Tight; 3 is Line; 10 is already Spreading; 20 still Spreading; anything
    /// above 20 is Scattered.
    /// </summary>
    [Theory]
    [InlineData(2.99, TrainShape.Tight)]
    [InlineData(3.0, TrainShape.Line)]
    [InlineData(10.0, TrainShape.Spreading)]
    [InlineData(20.0, TrainShape.Spreading)]
    [InlineData(20.01, TrainShape.Scattered)]
    public void Classify_at_its_band_edges(double minutes, TrainShape shape) =>
        Assert.Equal(shape, TrainShapeMath.Classify(minutes));

    /// <summary>
    /// With the other elements left at default, the argument of latitude equals the mean anomaly;
    /// the name keeps satellites apart.
    /// </summary>
    private static OrbitalElements Satellite(double argumentOfLatitude) =>
        new() { Name = $"S{argumentOfLatitude}", MeanAnomalyDeg = argumentOfLatitude };

    /// <summary>Samples each satellite at the step; its elevation comes from the minute since From.</summary>
    private static Func<OrbitalElements, DateTime, DateTime, TimeSpan, IReadOnlyList<LookSample>> Arc(
        Func<OrbitalElements, double, double> elevation) =>
        (satellite, start, end, step) =>
        {
            // Azimuth is always 180 and the last three values are 1, so only elevation and time
            // affect a sight.
            var samples = new List<LookSample>();
            for (var at = start; at <= end; at += step)
                samples.Add(new LookSample(at, 180, elevation(satellite, (at - From).TotalMinutes), 1, 1, 1));
            return samples;
        };

    /// <summary>
    /// Sun altitude −20 and no shadow are the defaults, so by default only elevation can block a
    /// sample.
    /// </summary>
    private static SearchResult Search(IReadOnlyList<OrbitalElements> train,
        Func<OrbitalElements, double, double> elevation, double sunAltitude = -20, bool shadow = false) =>
        TrainSearch.Search(train, From, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(1), 20,
            Arc(elevation), (_, _) => sunAltitude, (_, _, _, _) => shadow, Here);

    [Fact]
    public void A_blocked_sample_splits_the_visible_runs()
    {
        // Elevation is 40 in minutes 10–12 and 14–16; the low sample at minute 13 splits them into
        // two sights.
        var search = Search([Satellite(0)], (_, minute) => minute is >= 10 and < 13 or >= 14 and < 17 ? 40 : 0);

        // Each sight ends at .75 of a minute, between its last visible sample and the first
        // blocked one, not on a whole step.
        Assert.Equal(
            [(From.AddMinutes(10), From.AddMinutes(12.75)), (From.AddMinutes(14), From.AddMinutes(16.75))],
            search.Sights.Select(sight => (sight.StartUtc, sight.EndUtc)));
        Assert.Equal(EmptyReason.None, search.Reason);
    }

    [Fact]
    public void Together_counts_the_satellites_up_at_one_instant()
    {
        // The middle one is up from minute 10; the first two overlap from 11, the last never rises.
        var train = new[] { Satellite(1), Satellite(2), Satellite(3) };
        // Satellite 2 is up from minute 10 and satellite 1 from 11; satellite 3 never clears 20°.
        var search = Search(train, (satellite, minute) =>
            satellite.MeanAnomalyDeg switch { 1 => minute >= 11 ? 40 : 0, 2 => minute >= 10 ? 50 : 0, _ => 0 });

        var sight = Assert.Single(search.Sights);
        // From minute 11 both are up at once, so Together is 2, while the sight starts at the
        // earlier minute 10 and peaks at satellite 2's 50°.
        Assert.Equal(2, sight.Together);
        Assert.Equal(50, sight.PeakElevationDeg);
        Assert.Equal(From.AddMinutes(10), sight.StartUtc);
    }

    [Fact]
    public void The_representative_is_the_middle_satellite_by_place()
    {
        // The middle by place of 10, 20 and 30 is 20.
        Assert.Equal(20, TrainSearch.Representative([Satellite(30), Satellite(10), Satellite(20)]).MeanAnomalyDeg);
        // Across the seam the train runs 358, 0, 2.
        Assert.Equal(0, TrainSearch.Representative([Satellite(2), Satellite(358), Satellite(0)]).MeanAnomalyDeg);
    }

    [Fact]
    public void An_empty_train_has_no_sights_and_no_reason()
    {
        // An empty train reports no sights and no reason, rather than failing.
        var search = Search([], (_, _) => 40);
        Assert.Equal((0, EmptyReason.None), (search.Sights.Count, search.Reason));
    }

    [Theory]
    [InlineData(40, 0, false, EmptyReason.Daylight)]
    [InlineData(40, -20, true, EmptyReason.Shadow)]
    [InlineData(15, -20, false, EmptyReason.Low)]
    [InlineData(9, -20, false, EmptyReason.None)]
    [InlineData(15, -20, true, EmptyReason.None)]
    public void With_nothing_visible_the_reason_is_what_blocked_it(
        double elevation, double sunAltitude, bool shadow, EmptyReason reason)
    {
        // Every sample is blocked the same way all window long, so the reason is read from what
        // blocked it.
        var search = Search([Satellite(0)], (_, _) => elevation, sunAltitude, shadow);

        Assert.Empty(search.Sights);
        Assert.Equal(reason, search.Reason);
    }

    [Fact]
    public void The_best_ranked_reason_seen_wins()
    {
        // Low first, then in shadow, then in daylight: daylight ranks first.
        Func<DateTime, Observer, double> sun = (at, _) => (at - From).TotalMinutes >= 20 ? 0 : -20;
        Func<DateTime, double, double, double, bool> shadow = (at, _, _, _) => (at - From).TotalMinutes is >= 10 and < 20;
        var search = TrainSearch.Search([Satellite(0)], From, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(1), 20,
            Arc((_, minute) => minute < 10 ? 15 : 40), sun, shadow, Here);
        // The 30-minute window reaches the daylight minutes, and Daylight outranks the others.
        Assert.Equal(EmptyReason.Daylight, search.Reason);

        // A 19-minute window stops before minute 20, so Shadow now outranks Low.
        var withoutDaylight = TrainSearch.Search([Satellite(0)], From, TimeSpan.FromMinutes(19), TimeSpan.FromMinutes(1), 20,
            Arc((_, minute) => minute < 10 ? 15 : 40), sun, shadow, Here);
        Assert.Equal(EmptyReason.Shadow, withoutDaylight.Reason);
    }
}
