/*
 * Checks the element pipeline from Celestrak JSON to positions. Parse turns a feed body into
 * element sets. IsStack and Designator judge those sets. ElementCache sits in front of the
 * download, with a test-moved clock and a scripted fetcher, and Propagator turns a set into a
 * position. The Feed helper's public Now, Answer and Asked are shared state: tests change them
 * between reads to steer the cache and count downloads.
 */
using System.Net;
using System.Net.Sockets;

namespace StarLink.Tests;

/// <summary>Reading Celestrak's element sets, caching the feeds, and handing the sets to SGP4.</summary>
public sealed class ElementTests
{
    /// <summary>
    /// Builds sets that differ only in mean anomaly and epoch hour. The argument of perigee is
    /// fixed at 90, so the argument of latitude is 90 plus the mean anomaly.
    /// </summary>
    private static OrbitalElements Set(double meanAnomaly, int hour = 0) => new()
    {
        ObjectId = "2026-020A", EpochUtc = new DateTime(2026, 3, 1, hour, 0, 0, DateTimeKind.Utc),
        ArgPerigeeDeg = 90, MeanAnomalyDeg = meanAnomaly,
    };

    [Fact]
    public void Parse_reads_a_Celestrak_array_and_nothing_from_plain_text()
    {
        var sets = ElementSets.Parse("""
            [{"OBJECT_NAME":"STARLINK-1","OBJECT_ID":"2026-020AJ","EPOCH":"2026-03-01T06:30:00.000000",
              "MEAN_MOTION":15.5,"ECCENTRICITY":0.0002,"INCLINATION":53.1,"RA_OF_ASC_NODE":10.5,
              "ARG_OF_PERICENTER":300,"MEAN_ANOMALY":100,"NORAD_CAT_ID":60001,"ELEMENT_SET_NO":999,
              "BSTAR":0.0004,"MEAN_MOTION_DOT":0.0001,"MEAN_MOTION_DDOT":0}]
            """);

        var set = Assert.Single(sets);
        Assert.Equal(("2026-020AJ", 60001L, 999), (set.ObjectId, set.CatalogId, set.ElementSetNumber));
        // DateTime equality ignores Kind, so this only proves the zone-less EPOCH kept its clock
        // time.
        Assert.Equal(new DateTime(2026, 3, 1, 6, 30, 0, DateTimeKind.Utc), set.EpochUtc);
        // This separate check proves the EPOCH was marked as UTC.
        Assert.Equal(DateTimeKind.Utc, set.EpochUtc.Kind);
        Assert.Equal((53.1, 10.5, 15.5), (set.InclinationDeg, set.RaanDeg, set.MeanMotionRevPerDay));
        // 300° argument of pericenter plus 100° mean anomaly is 400°, which wraps to 40°; it is
        // compared to nine decimals.
        Assert.Equal(40, set.ArgumentOfLatitudeDeg, 9);
        // A body that is not a JSON array yields an empty list rather than an exception.
        Assert.Empty(ElementSets.Parse("No GP data found"));
    }

    [Fact]
    public void A_stack_is_one_set_or_copies_at_one_place_and_epoch()
    {
        Assert.True(ElementSets.IsStack([Set(0)]));
        Assert.True(ElementSets.IsStack([Set(5), Set(5)]));
        // One degree of mean anomaly apart is enough to stop two sets being a stack.
        Assert.False(ElementSets.IsStack([Set(5), Set(6)]));
        // The same place one hour apart is not a stack either.
        Assert.False(ElementSets.IsStack([Set(5), Set(5, hour: 1)]));
    }

    /// <summary>
    /// The designator is the year and launch number; an id without that pattern gives null.
    /// </summary>
    [Theory]
    [InlineData("2026-020AJ", "2026-020")]
    [InlineData("TBA - TO BE ASSIGNED", null)]
    public void Designator_is_the_launch_part_of_the_id(string objectId, string? expected) =>
        Assert.Equal(expected, ElementSets.Designator(objectId));

    /// <summary>A cache over a folder, a clock the test moves and a feed that answers as told.</summary>
    private sealed class Feed
    {
        public DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        public FetchResponse Answer = new(200, "new");
        /// <summary>
        /// Counts fetcher calls, so a test can tell a cache hit from a download.
        /// </summary>
        public int Asked;
        public readonly ElementCache Cache;

        /// <summary>
        /// Each Feed gets its own fresh temporary folder, so no saved body leaks between tests; the
        /// fetcher ignores its arguments and returns Answer.
        /// </summary>
        public Feed() => Cache = new ElementCache(
            new FileElementStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "orbits")),
            () => Now,
            (_, _) => { Asked++; return Task.FromResult(Answer); });

        /// <summary>
        /// Blocks on Result with a fixed key and url, so every read in a test hits the same cache
        /// entry.
        /// </summary>
        public CacheRead Read(bool force = false) =>
            Cache.ReadAsync("starlink-g17-35", "url", CancellationToken.None, force).Result;
    }

    [Fact]
    public void The_cache_answers_within_two_hours_and_downloads_after()
    {
        var feed = new Feed();
        // The first read must download; the flag stays false because the download succeeded.
        Assert.Equal(new CacheRead("new", false), feed.Read());

        feed.Answer = new(200, "newer");
        // 119 minutes is just inside the two-hour window, so the cached "new" still answers and
        // Asked stays 1.
        feed.Now = feed.Now.AddMinutes(119);
        Assert.Equal(new CacheRead("new", false), feed.Read());
        Assert.Equal(1, feed.Asked);

        // Forcing skips the freshness check and downloads even inside the window.
        Assert.Equal(new CacheRead("newer", false), feed.Read(force: true));
        Assert.Equal(2, feed.Asked);

        feed.Answer = new(200, "newest");
        // The forced save happened at minute 119; minute 240 is 121 minutes later, past two hours,
        // so a plain read downloads again.
        feed.Now = feed.Now.AddMinutes(121);
        Assert.Equal(new CacheRead("newest", false), feed.Read());
    }

    [Fact]
    public async Task A_failed_download_gives_the_saved_body_or_none()
    {
        // Status 0 with an empty body is the failure answer, the same one HttpFetch gives for a
        // silent server.
        var feed = new Feed { Answer = new(0, "") };
        // With nothing saved, a failed download gives no body and the flag set.
        Assert.Equal(new CacheRead(null, true), feed.Read());

        feed.Answer = new(200, "saved");
        feed.Read();
        feed.Answer = new(503, "busy");
        // A 503 counts as failure, and the body saved by the last good read is returned with the
        // flag set.
        Assert.Equal(new CacheRead("saved", true), feed.Read(force: true));

        // A feed that takes the connection and never answers has failed once the client gives up.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port; connections are accepted but nothing is ever
        // written back.
        silent.Start();
        // The test takes as long as HttpFetch waits before giving up.
        Assert.Equal(new FetchResponse(0, ""), await HttpFetch.GetAsync($"http://{silent.LocalEndpoint}/", CancellationToken.None));
        silent.Stop();
    }

    [Fact]
    public void Propagator_matches_the_published_SGP4_reference()
    {
        // Satellite 00005 (1958-002B), the first case of SGP4's published verification set,
        // 360 minutes after its epoch of 2000 day 179.78495062. The reference was computed with
        // WGS-72, so WGS-84 moves it by well under a kilometre.
        var elements = new OrbitalElements
        {
            Name = "VANGUARD 1", ObjectId = "1958-002B", CatalogId = 5, ElementSetNumber = 475,
            EpochUtc = new DateTime(2000, 6, 27, 0, 0, 0, DateTimeKind.Utc).AddSeconds(67819.733568),
            MeanMotionDot = 0.00000023, Bstar = 0.28098e-4, InclinationDeg = 34.2682, RaanDeg = 348.7242,
            Eccentricity = 0.1859667, ArgPerigeeDeg = 331.7664, MeanAnomalyDeg = 19.3264, MeanMotionRevPerDay = 10.82419157,
        };

        // The observer at 0, 0, 0 does not matter here, because only the X, Y and Z positions in
        // kilometres are checked.
        var sample = Propagator.At(elements, new Observer(0, 0, 0), elements.EpochUtc.AddMinutes(360));

        // A one-kilometre tolerance absorbs the WGS-72 to WGS-84 difference.
        Assert.Equal(-7154.03120202, sample.Xkm, 1.0);
        Assert.Equal(-3783.17682504, sample.Ykm, 1.0);
        Assert.Equal(-3536.19412294, sample.Zkm, 1.0);
    }
}
