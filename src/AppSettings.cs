/*
 * Holds the viewing settings and copies them to and from the platform preferences store, using one
 * key per property named after that property.
 */
namespace StarLink;

public sealed class AppSettings
{
    public double MinimumElevation { get; set; } = 20;
    public int    DaysAfterLaunch  { get; set; } = 14;
    public bool   Remind           { get; set; }

    public bool   TypedLocation { get; set; }
    public double Latitude      { get; set; }
    public double Longitude     { get; set; }

    /// <summary>
    /// Any key that was never saved falls back to the same default as its property initializer, so
    /// a fresh install reads 20 degrees, 14 days and both flags off.
    /// </summary>
    public static AppSettings Load() => new()
    {
        MinimumElevation = Preferences.Get("MinimumElevation", 20.0),
        DaysAfterLaunch  = Preferences.Get("DaysAfterLaunch", 14),
        Remind           = Preferences.Get("Remind", false),
        TypedLocation    = Preferences.Get("TypedLocation", false),
        Latitude         = Preferences.Get("Latitude", 0.0),
        Longitude        = Preferences.Get("Longitude", 0.0),
    };

    /// <summary>
    /// Every property is written on each call, and no key is ever removed.
    /// </summary>
    public void Save()
    {
        Preferences.Set("MinimumElevation", MinimumElevation);
        Preferences.Set("DaysAfterLaunch", DaysAfterLaunch);
        Preferences.Set("Remind", Remind);
        Preferences.Set("TypedLocation", TypedLocation);
        Preferences.Set("Latitude", Latitude);
        Preferences.Set("Longitude", Longitude);
    }
}
