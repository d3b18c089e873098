/*
 * Builds what the sky screen needs for one observer. It reads the previous and upcoming launch
 * feeds through a file-backed cache and picks one recent launch and one upcoming launch. For each
 * launch it fetches that group's orbital element sets and classifies how spread out the train is.
 * Unless the train is scattered, it then searches the next 72 hours for visible passes. The two
 * results are turned into a single answer plus a status line. HttpFetch supplies the downloads
 * through one shared client and reports failures as status 0 instead of throwing.
 */
namespace StarLink;

/// <summary>
/// Located is false only on the no-observer path, where Observer is set to latitude 0, longitude 0,
/// altitude 0 and no satellites are returned.
/// </summary>
public sealed record SkySession(
    ViewingAnswer            Answer,
    Observer                 Observer,
    IReadOnlyList<OrbitalElements> Satellites,
    string                   StatusLine,
    bool                     Located);

public static class SkyLoader
{
    // Downloads, caching, and arithmetic. Nothing here touches the display.
    public static async Task<SkySession> LoadAsync(
        Observer          observer,
        int               days,
        double            minimumElevation,
        CancellationToken cancellationToken,
        bool              forceRefresh = false)
    {
        // Returning here skips all cache and network work, because every later step needs a
        // position.
        if (observer is null)
            return new SkySession(
                new("Location needed", "", "",
                    "Turn on location, or type a latitude and longitude in settings.", null, false),
                new Observer(0, 0, 0), Array.Empty<OrbitalElements>(), "No location yet.", false);

        var root = Path.Combine(FileSystem.CacheDirectory, "starlink-orbits");
        // A new cache is built on every call over a folder in the app's cache directory, using the
        // UTC clock and HttpFetch as its fetcher.
        var cache = new ElementCache(new FileElementStore(root), () => DateTime.UtcNow, HttpFetch.GetAsync);
        var now = DateTime.UtcNow;

        var previous = await cache.ReadAsync(
            "ll2-previous", Feeds.PreviousLaunches,
            cancellationToken, forceRefresh);
        var upcoming = await cache.ReadAsync(
            "ll2-upcoming", Feeds.UpcomingLaunches,
            cancellationToken, forceRefresh);

        // The newest launch of the last days, and the next one to come.
        var recent   = previous.Body is null ? null : LaunchNames.NewestSuccessful(LaunchNames.Parse(previous.Body), now, days);
        // Either value is null when its feed returned no body or no launch matched, and WatchAsync
        // then returns null for it.
        var coming   = upcoming.Body is null ? null : LaunchNames.NextUpcoming(LaunchNames.Parse(upcoming.Body), now);

        // The two watches are awaited one after the other, so the upcoming launch is not fetched
        // until the recent one is done.
        var watch     = await WatchAsync(cache, recent, observer, minimumElevation, now, cancellationToken, forceRefresh);
        var nextWatch = await WatchAsync(cache, coming, observer, minimumElevation, now, cancellationToken, forceRefresh);
        var answer    = ViewingCopy.Compose(watch, nextWatch, now, TimeZoneInfo.Local, minimumElevation);

        // The composed headline is replaced only when both feeds came back without a body; if
        // either feed answered, the composed text stands.
        if (previous.Body is null && upcoming.Body is null)
            answer = answer with
            {
                Headline = "Can't reach the launch feed",
                Note = "The phone could not download launch times. Try again when you have a connection.",
            };

        // The launch the answer speaks of.
        var chosen = answer.Sight is not null
            ? (watch?.Sights.Contains(answer.Sight) is true ? watch : nextWatch)
            : watch ?? nextWatch;
        // The returned satellites belong to the same launch the answer describes; the list is
        // empty when neither launch produced a watch.
        var elements = chosen?.Elements ?? Array.Empty<OrbitalElements>();
        // The status mentions missing saved orbits only when there is no watch and at least one of
        // the two feeds reported a failure.
        var status = Status(chosen, observer, previous.Failed || upcoming.Failed);
        return new SkySession(answer, observer, elements, status, true);
    }

    private static async Task<LaunchWatch> WatchAsync(
        ElementCache      cache,
        LaunchListing     listing,
        Observer          observer,
        double            minimumElevation,
        DateTime          now,
        CancellationToken cancellationToken,
        bool              forceRefresh)
    {
        // Returns null when there is no listing, or when its name does not split into a shell and
        // a group number.
        if (listing is null || !LaunchNames.TryGroup(listing.Name, out var shell, out var number)) return null;

        var display = LaunchNames.Display(shell, number);
        var file = LaunchNames.FileName(shell, number);
        var fetched = await cache.ReadAsync(
            file, Feeds.SupGpFile(file), cancellationToken, forceRefresh);
        var elements = fetched.Body is null
            ? new List<OrbitalElements>()
            : ElementSets.Parse(fetched.Body).ToList();

        // When the group file is empty or every satellite is still stacked, a lookup by
        // international designator is tried. The designator comes from the first element set. The
        // elements are replaced only if that lookup returns something, so a stacked set is kept
        // when it finds nothing.
        if (elements.Count == 0 || ElementSets.IsStack(elements))
        {
            var designator = elements.Count == 0 ? null : ElementSets.Designator(elements[0].ObjectId);
            var others = designator is null
                ? new List<OrbitalElements>()
                : await IndividualsAsync(cache, designator, cancellationToken, forceRefresh);
            if (others.Count > 0) elements = others;
        }

        // With no elements at all, the watch reports Missing, and Status returns before it uses
        // the epoch set to now.
        if (elements.Count == 0)
            return new LaunchWatch(display, listing.NetUtc,
                TrainShape.Line, false, 0, now,
                Array.Empty<TrainSight>(), EmptyReason.Missing, Array.Empty<OrbitalElements>());

        // Stacking is checked again here because the element list may have been replaced above.
        var stack = ElementSets.IsStack(elements);
        var minutes = TrainShapeMath.StringMinutes(
            elements.Select(e => e.ArgumentOfLatitudeDeg).ToArray(),
            elements.Average(e => e.MeanMotionRevPerDay));
        // A stacked set is always classed Tight, whatever the computed string length.
        var shape = stack ? TrainShape.Tight : TrainShapeMath.Classify(minutes);
        // The newest epoch among the sets is the one Status uses to report how old the orbits are.
        var epoch = elements.Max(e => e.EpochUtc);
        // A scattered train skips the pass search and comes back with no sights and reason None.
        if (shape == TrainShape.Scattered)
            return new LaunchWatch(display, listing.NetUtc, shape, stack, minutes, epoch,
                Array.Empty<TrainSight>(), EmptyReason.None, elements);

        // The search runs on the thread pool over 72 hours in 1-minute steps. The delegates supply
        // each satellite's sky arc, the sun's altitude at the observer, and whether a point lies
        // in Earth's shadow.
        var search = await Task.Run(() => TrainSearch.Search(
            elements, now, TimeSpan.FromHours(72), TimeSpan.FromMinutes(1), minimumElevation,
            (satellite, start, end, step) => Propagator.Arc(satellite, observer, start, end, step),
            (time, place) => SunPosition.Altitude(time, place.LatitudeDeg, place.LongitudeDeg),
            (time, x, y, z) => EarthShadow.InUmbra(x, y, z, SunPosition.EquatorialOf(time)),
            observer), cancellationToken);
        return new LaunchWatch(display, listing.NetUtc, shape, stack, minutes, epoch, search.Sights, search.Reason, elements);
    }

    // One satellite of a train, tried under both of its names.
    private static async Task<List<OrbitalElements>> IndividualsAsync(
        ElementCache cache, string designator,
        CancellationToken cancellationToken, bool forceRefresh)
    {
        // The supplemental catalog is tried first, then the general one, each cached under its own
        // key prefix.
        var supplemental = await cache.ReadAsync(
            "des-" + designator, Feeds.SupGpDesignator(designator),
            cancellationToken, forceRefresh);
        var parsed = Individuals(supplemental.Body);
        if (parsed.Count > 0) return parsed;

        var general = await cache.ReadAsync(
            "gp-" + designator, Feeds.GpDesignator(designator),
            cancellationToken, forceRefresh);
        return Individuals(general.Body);
    }

    private static List<OrbitalElements> Individuals(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return new List<OrbitalElements>();
        var elements = ElementSets.Parse(body).ToList();
        // Two or fewer sets, or a set that is still stacked, counts as no result, so the caller
        // moves on to the next source or keeps what it had.
        return elements.Count <= 2 || ElementSets.IsStack(elements)
            ? new List<OrbitalElements>() : elements;
    }

    private static string Status(LaunchWatch watch, Observer observer, bool feedFailed)
    {
        var place = $"You are at {observer.LatitudeDeg:0.00}°, {observer.LongitudeDeg:0.00}°.";
        if (watch is null)
            return feedFailed
                ? "No saved orbits. " + place
                : place;
        if (watch.Reason == EmptyReason.Missing)
            return "Orbits for this launch are not posted yet. " + place;

        // Age is measured from the newest epoch. At 45 minutes this reads "45 minutes old"; at 90
        // minutes TotalHours is 1.5, which rounds to 2, giving "2 hours old".
        var age = DateTime.UtcNow - watch.ElementEpochUtc;
        var orbits = age < TimeSpan.FromMinutes(2) ? "Orbits are current."
            : age.TotalHours < 1 ? $"Orbits are {(int)age.TotalMinutes} minutes old."
            : $"Orbits are {Math.Max(1, (int)Math.Round(age.TotalHours))} hours old.";
        return orbits + " " + place;
    }

}

public static class HttpFetch
{
    /// <summary>
    /// One client is created when the class is first used and then shared by every request, with a
    /// 30-second timeout and the feeds' user agent.
    /// </summary>
    private static readonly HttpClient Client = Create();

    private static HttpClient Create()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(Feeds.UserAgent);
        return client;
    }

    /// <summary>
    /// Any failure but the caller's cancellation, a timeout included, comes back as status 0 with
    /// an empty body rather than as an exception.
    /// </summary>
    public static async Task<FetchResponse> GetAsync(string url, CancellationToken cancellationToken)
    {
        // Where the feeds can't be reached, STARLINK_FEEDS names a stand-in serving them as
        // BASE/host/path?query; unset, the real feeds are asked.
        var feeds = Environment.GetEnvironmentVariable("STARLINK_FEEDS");
        // Trailing slashes are trimmed so exactly one slash joins the base to everything after the
        // scheme.
        if (!string.IsNullOrEmpty(feeds)) url = feeds.TrimEnd('/') + "/" + url[(url.IndexOf("://") + 3)..];
        try
        {
            using var response = await Client.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // The body is read whatever the status code, so error responses come back with their
            // real code and text.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new FetchResponse((int)response.StatusCode, body);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This rethrows only when the caller cancelled. A client timeout also raises
            // OperationCanceledException, but the caller's token is not cancelled then, so it
            // falls through to the catch below.
            throw;
        }
        catch
        {
            return new FetchResponse(0, "");
        }
    }
}
