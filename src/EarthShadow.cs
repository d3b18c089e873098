namespace StarLink;

/// <summary>
/// Conical model of Earth's umbra: a satellite is in shadow when it lies
/// behind the Earth, away from the Sun, and closer to the anti-Sun axis than
/// the cone's radius at that distance.
/// </summary>
public static class EarthShadow
{
    public const double EarthRadiusKm = 6378.137;

    /// <summary>
    /// Mean distance from Earth to the Sun, kilometres. Together with the
    /// Sun's radius it sets how far the umbra reaches behind the Earth.
    /// </summary>
    public const double AstronomicalUnitKm = 149_597_870.7;

    /// <summary>Radius of the Sun, kilometres (the standard IAU nominal value).</summary>
    public const double SunRadiusKm = 695_700.0;

    /// <summary>
    /// Is a position (kilometres, equatorial) inside the umbra?
    /// <paramref name="sunFromEarth"/> is the unit vector from Earth to the Sun.
    /// </summary>
    public static bool InUmbra(double xKm, double yKm, double zKm, Equatorial sunFromEarth)
    {
        // A position at the Earth's centre has no direction and is reported as lit.
        double radius = Math.Sqrt(xKm * xKm + yKm * yKm + zKm * zKm);
        if (radius == 0)
        {
            return false;
        }

        // Components along the antisolar axis (negative of sunFromEarth).
        double along = xKm * sunFromEarth.X + yKm * sunFromEarth.Y + zKm * sunFromEarth.Z;
        double antisolarAlong = -along;
        // A point on the Sun's side of the plane through the Earth's centre is never in the umbra.
        if (antisolarAlong <= 0)
        {
            return false;
        }

        // Pythagoras on the radius and its along-axis part gives the distance from the axis;
        // rounding can make it slightly negative, so it is floored at zero.
        double perpendicularSquared = radius * radius - along * along;
        double perpendicular = perpendicularSquared > 0 ? Math.Sqrt(perpendicularSquared) : 0;

        // The umbra is a cone that starts at Earth's radius and closes to a
        // point at this distance behind the Earth; its cross-section shrinks
        // linearly along the way.
        double umbraLength = EarthRadiusKm * AstronomicalUnitKm / (SunRadiusKm - EarthRadiusKm);
        // With these constants the cone closes about 1.38 million km behind the Earth, so points
        // beyond it are lit.
        if (antisolarAlong >= umbraLength)
        {
            return false;
        }

        // Cone radius at this depth: Earth's radius at the terminator plane, shrinking linearly to
        // zero at umbraLength.
        double cross = EarthRadiusKm * (umbraLength - antisolarAlong) / umbraLength;
        return perpendicular < cross;
    }
}
