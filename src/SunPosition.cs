namespace StarLink;

/// <summary>
/// Geocentric equatorial coordinates. Used here for the unit vector from the
/// Earth to the Sun.
/// </summary>
public readonly record struct Equatorial(double X, double Y, double Z);

/// <summary>Degree arithmetic used throughout the app.</summary>
public static class Angle
{
    /// <summary>
    /// C# % keeps the sign of the dividend, so -30 % 360 is -30; adding 360 gives 330. The result
    /// is in [0, 360).
    /// </summary>
    public static double Wrap360(double degrees)
    {
        double wrapped = degrees % 360.0;
        return wrapped < 0 ? wrapped + 360.0 : wrapped;
    }

    /// <summary>Sine of an angle that is already in degrees.</summary>
    public static double Sin(double degrees) => Math.Sin(degrees * Math.PI / 180.0);

    /// <summary>Cosine of an angle that is already in degrees.</summary>
    public static double Cos(double degrees) => Math.Cos(degrees * Math.PI / 180.0);
}

/// <summary>Low-precision solar position.</summary>
public static class SunPosition
{
    /// <summary>
    /// Where the Sun is in an observer's sky: altitude above the horizon and
    /// azimuth, degrees, from the declination and right ascension given by
    /// <see cref="EquatorialOf"/>.
    /// </summary>
    public static (double AltitudeDeg, double AzimuthDeg) At(
        DateTime utc, double latitudeDeg, double longitudeDeg)
    {
        Equatorial sun = EquatorialOf(utc);
        // The clamp keeps rounding just past ±1 from making Asin return NaN.
        double declination = Math.Asin(Math.Clamp(sun.Z, -1, 1)) * 180.0 / Math.PI;
        double rightAscension = Math.Atan2(sun.Y, sun.X) * 180.0 / Math.PI;

        double hourAngle = Angle.Wrap360(
            GreenwichDegrees(Julian(utc)) + longitudeDeg - rightAscension);
        // Shifting to (-180, 180] makes negative hour angles mean east of the meridian, before
        // transit.
        if (hourAngle > 180) hourAngle -= 360;

        double sinAltitude = Angle.Sin(latitudeDeg) * Angle.Sin(declination)
                           + Angle.Cos(latitudeDeg) * Angle.Cos(declination) * Angle.Cos(hourAngle);
        double altitude = Math.Asin(Math.Clamp(sinAltitude, -1, 1)) * 180.0 / Math.PI;

        double horizontal = Angle.Cos(latitudeDeg) * Math.Cos(altitude * Math.PI / 180.0);
        // At a pole or with the Sun straight overhead the divisor is zero; azimuth is then taken
        // as 90 degrees rather than a division by zero.
        double cosAzimuth = horizontal == 0
            ? 0
            : (Angle.Sin(declination) - Angle.Sin(latitudeDeg) * sinAltitude) / horizontal;
        double azimuth = Math.Acos(Math.Clamp(cosAzimuth, -1, 1)) * 180.0 / Math.PI;
        // Acos gives only 0 to 180, east of north; a positive hour angle means the Sun has passed
        // the meridian and is in the west, so the angle is mirrored.
        if (Angle.Sin(hourAngle) > 0)
        {
            azimuth = 360.0 - azimuth;
        }

        return (altitude, azimuth);
    }

    /// <summary>The Sun's altitude above the horizon, -90 to 90 degrees.</summary>
    public static double Altitude(DateTime utc, double latitudeDeg, double longitudeDeg) =>
        At(utc, latitudeDeg, longitudeDeg).AltitudeDeg;

    /// <summary>
    /// Unit vector from Earth to Sun in the equatorial frame.
    /// </summary>
    public static Equatorial EquatorialOf(DateTime utc)
    {
        // Days since J2000.0, the noon epoch at Julian date 2451545.0, from which the series below
        // are measured.
        double days = Julian(utc) - 2451545.0;

        // Mean longitude and mean anomaly of the Sun.
        double meanLongitude = Angle.Wrap360(280.460 + 0.9856474 * days);
        double meanAnomaly = Angle.Wrap360(357.528 + 0.9856003 * days);

        // Ecliptic longitude with the equation of center.
        double longitude = meanLongitude
            + 1.915 * Angle.Sin(meanAnomaly)
            + 0.020 * Angle.Sin(2 * meanAnomaly);

        // Obliquity of the ecliptic.
        double obliquity = 23.439 - 0.0000004 * days;

        // The ecliptic longitude is rotated by the obliquity into the equatorial frame; the
        // ecliptic latitude is taken as zero.
        double x = Angle.Cos(longitude);
        double y = Angle.Cos(obliquity) * Angle.Sin(longitude);
        double z = Angle.Sin(obliquity) * Angle.Sin(longitude);

        // The vector is already nearly unit length; dividing out keeps later dot products exact as
        // projections.
        double length = Math.Sqrt(x * x + y * y + z * z);
        return new Equatorial(x / length, y / length, z / length);
    }

    /// <summary>Julian date for a UTC instant. Gregorian calendar, no leap-second adjustment.</summary>
    public static double Julian(DateTime utc)
    {
        int year = utc.Year;
        int month = utc.Month;
        double dayFraction = utc.Day
            + (utc.Hour + (utc.Minute + (utc.Second + utc.Millisecond / 1000.0) / 60.0) / 60.0) / 24.0;

        // January and February count as months 13 and 14 of the previous year, so the leap day
        // falls at the end of the counted year.
        if (month <= 2)
        {
            year -= 1;
            month += 12;
        }

        int century = year / 100;
        // Gregorian correction; for 2024, century 20 gives 2 - 20 + 5 = -13.
        int correction = 2 - century + century / 4;

        return Math.Floor(365.25 * (year + 4716))
             + Math.Floor(30.6001 * (month + 1))
             + dayFraction
             + correction
             - 1524.5;
    }

    /// <summary>
    /// Greenwich mean sidereal time in degrees, the standard low-precision
    /// rotation of the Earth: 280.46061837 + 360.98564736629 x (JD - 2451545.0).
    /// Used to turn the Sun's right ascension into an hour angle for a place
    /// on the ground.
    /// </summary>
    private static double GreenwichDegrees(double julian) =>
        Angle.Wrap360(280.46061837 + 360.98564736629 * (julian - 2451545.0));
}
