namespace StarLink;

/// <summary>One pass of a train: when a satellite of it is up, and how many are up together.</summary>
public sealed record TrainSight(
    DateTime StartUtc,
    DateTime PeakUtc,
    DateTime EndUtc,
    double StartAzimuthDeg,
    double PeakAzimuthDeg,
    double PeakElevationDeg,
    int Together);

/// <summary>What <see cref="TrainSearch.Search"/> found, and why it found nothing if it found nothing.</summary>
public sealed record SearchResult(IReadOnlyList<TrainSight> Sights, EmptyReason Reason);

/// <summary>
/// The passes a train makes over one observer.
/// </summary>
/// <remarks>
/// A train is many satellites flying one behind the next. So the passes are found
/// on the train's middle satellite, and the other satellites are checked only
/// inside a pass, which is where the work is.
/// </remarks>
public static class TrainSearch
{
    // Fine resolution for refining.
    static readonly TimeSpan RefineStep = TimeSpan.FromSeconds(15);

    /// <summary>The train's middle satellite, by place, not by catalogue number.</summary>
    public static OrbitalElements Representative(IReadOnlyList<OrbitalElements> satellites)
    {
        // With no satellites there is no middle one to pick.
        if (satellites.Count == 0)
            throw new ArgumentException("A train needs at least one satellite.", nameof(satellites));

        // Ordered along the train by where each is in its own orbit, counted from half a turn
        // behind the first satellite, so a train that straddles 0° is not cut in two.
        return satellites
            .OrderBy(satellite => Angle.Wrap360(satellite.ArgumentOfLatitudeDeg - satellites[0].ArgumentOfLatitudeDeg + 180))
            .ElementAt(satellites.Count / 2);
    }

    /// <summary>
    /// Passes that happen inside the horizon.
    /// </summary>
    /// <remarks>
    /// Works over an injected arc function, so it runs under tests without SGP4.
    /// <para>
    /// <paramref name="arc"/> obeys <see cref="Propagator.Arc"/>'s contract: an element
    /// set that cannot be propagated gives an empty arc.
    /// </para>
    /// </remarks>
    public static SearchResult Search(
        IReadOnlyList<OrbitalElements> satellites,
        DateTime fromUtc,
        TimeSpan horizon,
        TimeSpan coarseStep,
        double minElevationDeg,
        Func<OrbitalElements, DateTime, DateTime, TimeSpan, IReadOnlyList<LookSample>> arc,
        Func<DateTime, Observer, double> sunAltitude,
        Func<DateTime, double, double, double, bool> inShadow,
        Observer observer)
    {
        // An empty train has no passes and nothing to blame.
        if (satellites.Count == 0)
            return new SearchResult(Array.Empty<TrainSight>(), EmptyReason.None);

        OrbitalElements representative = Representative(satellites);
        DateTime toUtc = fromUtc + horizon;

        // Only the representative is propagated over the whole horizon at the coarse step, which
        // keeps the long search cheap.
        IReadOnlyList<LookSample> coarse = arc(representative, fromUtc, toUtc, coarseStep);

        EmptyReason holding = EmptyReason.None;
        var runs = new List<List<LookSample>>();
        List<LookSample>? current = null;

        foreach (LookSample sample in coarse)
        {
            // Sun altitude is evaluated at the observer for each sample time.
            if (!IsVisible(sample, minElevationDeg, sunAltitude(sample.Utc, observer), inShadow))
            {
                // Only blocked samples vote for a reason; the best-ranked one seen anywhere is
                // kept.
                holding = Prefer(holding,
                    WhyBlocked(sample, minElevationDeg, sunAltitude(sample.Utc, observer), inShadow));
                // A blocked sample closes the visible run in progress.
                if (current is { Count: > 0 })
                {
                    runs.Add(current);
                    current = null;
                }
                continue;
            }

            current ??= new List<LookSample>();
            current.Add(sample);
        }
        // A run still open when the horizon ends is kept too.
        if (current is { Count: > 0 }) runs.Add(current);

        var sights = new List<TrainSight>();
        foreach (List<LookSample> run in runs)
        {
            // One minute of margin each side catches train members ahead of or behind the
            // representative, or visible slightly outside its coarse samples.
            DateTime runStart = run[0].Utc - TimeSpan.FromMinutes(1);
            DateTime runEnd = run[^1].Utc + TimeSpan.FromMinutes(1);
            // Only the start is clamped; the end may reach a minute past the horizon.
            if (runStart < fromUtc) runStart = fromUtc;

            // Every satellite of the train, at the fine step, over the run.
            var together = new List<LookSample>();
            // Samples of all satellites are pooled; a satellite that cannot be propagated adds
            // none.
            foreach (OrbitalElements satellite in satellites)
                together.AddRange(arc(satellite, runStart, runEnd, RefineStep));

            TrainSight? sight = BuildSight(together, minElevationDeg, sunAltitude, inShadow, observer);
            // A run can still yield nothing once every sample is rechecked at the fine step.
            if (sight != null) sights.Add(sight);
        }

        // With nothing found, the reason tells what held the train back.
        return new SearchResult(sights, sights.Count == 0 ? holding : EmptyReason.None);
    }

    /// <summary>Whether a sample shows a sunlit satellite above the bar in a dark enough sky.</summary>
    public static bool IsVisible(LookSample sample, double minElevationDeg, double sunAltitudeDeg,
                                 Func<DateTime, double, double, double, bool> inShadow)
        => sample.ElevationDeg >= minElevationDeg
            && sunAltitudeDeg <= -6
            && !inShadow(sample.Utc, sample.Xkm, sample.Ykm, sample.Zkm);

    private static TrainSight? BuildSight(IReadOnlyList<LookSample> samples, double minElevationDeg,
                                          Func<DateTime, Observer, double> sunAltitude,
                                          Func<DateTime, double, double, double, bool> inShadow,
                                          Observer observer)
    {
        // Ordered in time, not by the order the tracks grew in: the sight's `end` is the last
        // visible sample, and it must not be whichever satellite was appended last.
        List<LookSample> visible = samples
            .Where(sample => IsVisible(sample, minElevationDeg, sunAltitude(sample.Utc, observer), inShadow))
            .OrderBy(sample => sample.Utc)
            .ToList();

        // Possible when the fine samples all fail the visibility test even though the coarse ones
        // passed.
        if (visible.Count == 0) return null;

        // On equal elevations MaxBy keeps the first, so the earliest such moment is the peak.
        LookSample peak = visible.MaxBy(sample => sample.ElevationDeg)!;
        LookSample start = visible[0];

        // How many of the train's satellites it sees at once at any moment.
        // That is what makes a pass of this train worth noticing.
        var overlap = new Dictionary<DateTime, int>();
        foreach (LookSample sample in visible)
        {
            // Counting works because every satellite is sampled from the same runStart at the same
            // step, so their times match exactly.
            overlap.TryGetValue(sample.Utc, out int count);
            overlap[sample.Utc] = count + 1;
        }

        return new TrainSight(
            StartUtc: start.Utc,
            PeakUtc: peak.Utc,
            EndUtc: visible[^1].Utc,
            StartAzimuthDeg: start.AzimuthDeg,
            PeakAzimuthDeg: peak.AzimuthDeg,
            PeakElevationDeg: peak.ElevationDeg,
            Together: overlap.Values.Max());
    }

    /// <summary>Why a sample was not visible, as far as the one sample tells.</summary>
    private static EmptyReason WhyBlocked(LookSample sample, double minElevationDeg, double sunAltitudeDeg,
                                          Func<DateTime, double, double, double, bool> inShadow)
    {
        bool shadow = inShadow(sample.Utc, sample.Xkm, sample.Ykm, sample.Zkm);
        bool high = sample.ElevationDeg >= minElevationDeg;

        // Each branch needs the other two conditions met, so a single cause is named only when it
        // alone blocks the sample.
        if (high && !shadow && sunAltitudeDeg > -6)
            return EmptyReason.Daylight;
        if (high && shadow && sunAltitudeDeg <= -6)
            return EmptyReason.Shadow;
        // Low counts only from 10 degrees up; below that the satellite is simply under the bar,
        // which is no reason to report.
        if (sample.ElevationDeg >= 10
            && sample.ElevationDeg < minElevationDeg
            && !shadow && sunAltitudeDeg <= -6)
            return EmptyReason.Low;
        return EmptyReason.None;
    }

    /// <summary>Of two reasons, the one ranked first; no reason gives way to any.</summary>
    private static EmptyReason Prefer(EmptyReason current, EmptyReason candidate)
    {
        if (candidate == EmptyReason.None) return current;
        if (current == EmptyReason.None) return candidate;
        // The lower enum value wins, so the declaration order of EmptyReason is the ranking.
        return candidate < current ? candidate : current;
    }
}
