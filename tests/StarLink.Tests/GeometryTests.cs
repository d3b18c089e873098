namespace StarLink.Tests;

/// <summary>Directions in words, the Sun, the Earth's shadow and the view from the ground.</summary>
public sealed class GeometryTests
{
    [Theory]
    [InlineData(11.24, "north")]
    [InlineData(11.25, "north-northeast")]
    [InlineData(348.75, "north")]
    [InlineData(360, "north")]
    [InlineData(-90, "west")]
    public void Compass_sectors_turn_at_their_edges(double azimuth, string name) =>
        Assert.Equal(name, LookDirection.Compass(azimuth));

    [Theory]
    [InlineData(19.4, "low, about 19° up")]
    [InlineData(19.5, "about 20° up")]
    [InlineData(44.5, "halfway up the sky, about 45°")]
    [InlineData(69.5, "nearly overhead, about 70°")]
    [InlineData(-3, "low, about -3° up")]
    public void Elevation_bands_follow_the_rounded_angle(double elevation, string words) =>
        Assert.Equal(words, LookDirection.Elevation(elevation));

    [Fact]
    public void The_Sun_stands_at_its_published_altitude()
    {
        // Greenwich at noon of the June 2024 solstice: 90 - 51.48 + 23.44 degrees, less a little.
        Assert.Equal(61.9, SunPosition.Altitude(new DateTime(2024, 6, 21, 12, 0, 0, DateTimeKind.Utc), 51.4769, 0), 1.0);
        // Twelve hours later the Sun is below the northern horizon: -(90 - 51.48 - 23.44).
        Assert.Equal(-15.1, SunPosition.Altitude(new DateTime(2024, 6, 22, 0, 0, 0, DateTimeKind.Utc), 51.4769, 0), 1.0);
    }

    [Fact]
    public void The_umbra_lies_behind_the_Earth_away_from_the_Sun()
    {
        var sun = SunPosition.EquatorialOf(new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc));

        Assert.True(EarthShadow.InUmbra(-7000 * sun.X, -7000 * sun.Y, -7000 * sun.Z, sun));
        Assert.False(EarthShadow.InUmbra(7000 * sun.X, 7000 * sun.Y, 7000 * sun.Z, sun));
    }

    [Fact]
    public void A_point_straight_above_the_observer_is_at_the_zenith()
    {
        // At the pole the Earth's turning leaves the axis where it is, whatever the time.
        var (_, elevation) = Propagator.Topocentric(0, 0, 7000, new Observer(90, 0, 0), new DateTime(2026, 3, 1, 5, 0, 0));

        Assert.Equal(90, elevation, 6);
    }
}
