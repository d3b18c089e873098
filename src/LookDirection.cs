namespace StarLink;

/// <summary>
/// Where to point a handset to see a satellite, in words: a named sixteen-point
/// compass heading and the height above the horizon.
///
/// Azimuth is measured eastward from true north, so 0 degrees is north, 90 is
/// east, 180 is south, and 270 is west.
/// </summary>
public static class LookDirection
{
    private static readonly string[] Points =
    [
        "north", "north-northeast", "northeast", "east-northeast",
        "east", "east-southeast", "southeast", "south-southeast",
        "south", "south-southwest", "southwest", "west-southwest",
        "west", "west-northwest", "northwest", "north-northwest",
    ];

    /// <summary>The named compass point whose 22.5-degree range contains the azimuth.</summary>
    public static string Compass(double azimuthDeg)
    {
        // Shifting by half a sector centres each name on its heading, so 348.75 to 11.25 is north;
        // the % 16 folds 360 back to north.
        int index = (int)Math.Floor((Angle.Wrap360(azimuthDeg) + 11.25) / 22.5) % 16;
        return Points[index];
    }

    /// <summary>
    /// How high above the horizon the point sits, in four bands: low near the
    /// horizon, a little higher, halfway up the sky, then nearly overhead,
    /// each followed by the rounded angle.
    /// </summary>
    public static string Elevation(double elevationDeg)
    {
        // Bands are chosen after rounding, so 19.6 shows as "about 20° up" rather than as low;
        // negative angles fall in the low band.
        int degrees = (int)Math.Round(elevationDeg, MidpointRounding.AwayFromZero);
        if (degrees < 20)
        {
            return $"low, about {degrees}° up";
        }

        if (degrees < 45)
        {
            return $"about {degrees}° up";
        }

        if (degrees < 70)
        {
            return $"halfway up the sky, about {degrees}°";
        }

        return $"nearly overhead, about {degrees}°";
    }

    /// <summary>One sentence for the monitor screen: "Look northwest, halfway up the sky, about 50°."</summary>
    public static string Sentence(double azimuthDeg, double elevationDeg) =>
        $"Look {Compass(azimuthDeg)}, {Elevation(elevationDeg)}.";
}
