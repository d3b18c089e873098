using One_Sgp4;
using System.Globalization;

namespace StarLink;

/// <summary>A place on the ground the sky is seen from.</summary>
public sealed record Observer(double LatitudeDeg, double LongitudeDeg, double AltitudeMeters);

/// <summary>Drives the SGP4 port a sky at a time.</summary>
public static class Propagator
{
    /// <summary>
    /// Where one satellite is, seen from the observer, at a moment.
    /// </summary>
    public static LookSample At(OrbitalElements elements, Observer observer, DateTime utc)
    {
        // A zero-length span from one moment to itself yields the single sample at that moment;
        // the step only has to be positive to pass the check in Arc.
        IReadOnlyList<LookSample> arc = Arc(elements, observer, utc, utc, TimeSpan.FromMinutes(1));
        if (arc.Count == 0)
            throw new InvalidOperationException("SGP4 returned no position.");
        return arc[0];
    }

    /// <summary>
    /// Path of one satellite through the sky over a stretch of time, at a fixed step.
    /// Empty if the state vector has decayed already.
    /// </summary>
    public static IReadOnlyList<LookSample> Arc(OrbitalElements elements, Observer observer,
                                                DateTime startUtc, DateTime endUtc, TimeSpan step)
    {
        // A zero or negative step would never advance through the span.
        if (step <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(step));

        var sgp4 = new Sgp4(ToTle(elements), Sgp4.wgsConstant.WGS_84);
        // SpecifyKind only relabels the kind; it does not shift the clock, so callers must already
        // pass UTC values.
        var start = new EpochTime(DateTime.SpecifyKind(startUtc, DateTimeKind.Utc));
        var end = new EpochTime(DateTime.SpecifyKind(endUtc, DateTimeKind.Utc));
        double stepMinutes = step.TotalMinutes;

        try
        {
            sgp4.runSgp4Cal(start, end, stepMinutes);
        }
        catch (ArgumentException)
        {
            // The satellite has decayed. That is an empty path, not an error.
            return Array.Empty<LookSample>();
        }
        catch (InvalidOperationException)
        {
            // Treated like decay: no positions, so an empty path rather than an exception.
            return Array.Empty<LookSample>();
        }

        var results = sgp4.getResults();
        var arc = new List<LookSample>(results.Count);

        for (int i = 0; i < results.Count; i++)
        {
            // Sample times are rebuilt from the start and step, assuming the results come back one
            // per step from the start in order.
            DateTime at = startUtc.AddMinutes(i * stepMinutes);
            Sgp4Data r = results[i];

            (double az, double el) = Topocentric(r.getX(), r.getY(), r.getZ(), observer, at);
            arc.Add(new LookSample(at, az, el, r.getX(), r.getY(), r.getZ()));
        }

        return arc;
    }

    /// <summary>
    /// Azimuth and elevation of a point in orbit, from a point at ground.
    /// </summary>
    public static (double AzimuthDeg, double ElevationDeg) Topocentric(
        double xKm, double yKm, double zKm, Observer observer, DateTime utc)
    {
        // GMST is needed at each sample's own time because the Earth turns under the TEME frame
        // between samples.
        double gmst = GreenwichRadians(SunPosition.Julian(utc));

        // SGP4 hands back TEME. One rotation about Z brings it to Earth-fixed.
        double cos = Math.Cos(gmst);
        double sin = Math.Sin(gmst);
        // Rotating by +GMST about Z: at GMST 0 the frames coincide and x, y pass through
        // unchanged.
        double x = cos * xKm + sin * yKm;
        double y = -sin * xKm + cos * yKm;
        double z = zKm;

        (double ox, double oy, double oz) = ObserverEcef(observer);

        double dx = x - ox;
        double dy = y - oy;
        double dz = z - oz;

        // Earth-fixed to the local horizon.
        double lat = observer.LatitudeDeg * Math.PI / 180;
        double lon = observer.LongitudeDeg * Math.PI / 180;
        double sLat = Math.Sin(lat), cLat = Math.Cos(lat);
        double sLon = Math.Sin(lon), cLon = Math.Cos(lon);

        // Rows of the standard ECEF-to-ENU rotation at the observer's geodetic latitude and
        // longitude.
        double east = -sLon * dx + cLon * dy;
        double north = -sLat * cLon * dx - sLat * sLon * dy + cLat * dz;
        double up = cLat * cLon * dx + cLat * sLon * dy + sLat * dz;

        double range = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // A satellite at the observer's own position has no direction; it is reported as straight
        // down so it never counts as up.
        if (range == 0) return (0, -90);

        // Clamped because rounding can push up/range just past ±1, which would make Asin return
        // NaN.
        double elevation = Math.Asin(Math.Clamp(up / range, -1, 1)) * 180 / Math.PI;
        double azimuth = Math.Atan2(east, north) * 180 / Math.PI;
        // Atan2 gives -180..180; this folds it into 0..360 clockwise from north.
        if (azimuth < 0) azimuth += 360;

        return (azimuth, elevation);
    }

    private static Tle ToTle(OrbitalElements elements)
    {
        var epoch = new EpochTime(DateTime.SpecifyKind(elements.EpochUtc, DateTimeKind.Utc));

        (int year, int launch, string piece) = Piece(elements.ObjectId);

        // One_Sgp4 takes the catalogue number as an int; real ones are far below that.
        int catalog = elements.CatalogId > 0 && elements.CatalogId <= int.MaxValue
            ? (int)elements.CatalogId
            : 99999;

        return new Tle(
            elements.Name,
            elements.ObjectId,
            One_Sgp4.Enum.satClass.UNCLASSIFIED,
            year,
            launch,
            piece,
            epoch.getYear() % 100,
            epoch.getEpoch(),
            elements.MeanMotionDot,
            elements.MeanMotionDdot,
            elements.Bstar,
            0.0,
            elements.ElementSetNumber,
            0,
            catalog,
            elements.InclinationDeg,
            elements.RaanDeg,
            elements.Eccentricity,
            elements.ArgPerigeeDeg,
            elements.MeanAnomalyDeg,
            elements.MeanMotionRevPerDay,
            1.0,
            0);
    }

    private static (int year, int launch, string piece) Piece(string objectId)
    {
        // "2024-096AX": year, launch of the year, then however many pieces flew together.
        string? designator = ElementSets.Designator(objectId);
        // An ID with no recognisable designator gives zeros and an empty piece rather than
        // failing.
        if (designator is null) return (0, 0, "");

        string[] parts = designator.Split('-');
        int year = int.Parse(parts[0], CultureInfo.InvariantCulture);
        int launch = int.Parse(parts[1], CultureInfo.InvariantCulture);
        // Everything after the designator is the piece letters, so "2024-096AX" gives "AX".
        string piece = objectId[designator.Length..];

        return (year, launch, piece);
    }

    // WGS-84
    private const double Flattening = 1.0 / 298.257223563;
    private const double EquatorialRadiusKm = 6378.137;

    private static (double x, double y, double z) ObserverEcef(Observer observer)
    {
        // First eccentricity squared, about 0.00669 for WGS-84.
        double e2 = Flattening * (2 - Flattening);
        double lat = observer.LatitudeDeg * Math.PI / 180;
        double lon = observer.LongitudeDeg * Math.PI / 180;
        double alt = observer.AltitudeMeters / 1000;

        double sin = Math.Sin(lat);
        // Prime vertical radius of curvature; it grows from 6378.137 km at the equator toward the
        // poles.
        double n = EquatorialRadiusKm / Math.Sqrt(1 - e2 * sin * sin);

        return (
            (n + alt) * Math.Cos(lat) * Math.Cos(lon),
            (n + alt) * Math.Cos(lat) * Math.Sin(lon),
            (n * (1 - e2) + alt) * sin);
    }

    /// <summary>Greenwich mean sidereal time in radians, to turn the TEME frame Earth-fixed.</summary>
    private static double GreenwichRadians(double julian)
    {
        // IAU 1982, for the days this is used on.
        double t = (julian - 2451545.0) / 36525.0;
        double seconds = 67310.54841
                       + 3164400184.812866 * t
                       + 0.093104 * t * t
                       - 6.2e-6 * t * t * t;

        // Fmod keeps the sign of the dividend, so dates before the epoch can leave a negative
        // remainder that is lifted here.
        seconds %= 86400.0;
        if (seconds < 0) seconds += 86400.0;

        // For example 43200 seconds is half a turn, π radians.
        return seconds / 86400.0 * Math.Tau;
    }
}
