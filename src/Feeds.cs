namespace StarLink;

/// <summary>
/// The public feeds this app reads, and how they are named.
/// </summary>
public static class Feeds
{
    /// <summary>
    /// Celestrak asks every automated client to say what it is. This names the
    /// app and its use, so the operator can recognize the traffic.
    /// </summary>
    public const string UserAgent = "telreVex-StarLink/1.0 (personal; one launch; cache 2h)";

    /// <summary>
    /// thespacedevs.com, limit=5: the most recent Starlink launches.
    /// </summary>
    public const string PreviousLaunches =
        "https://ll.thespacedevs.com/2.2.0/launch/previous/?search=Starlink&limit=5&mode=list";

    /// <summary>
    /// thespacedevs.com, limit=4: the next Starlink launches.
    /// </summary>
    public const string UpcomingLaunches =
        "https://ll.thespacedevs.com/2.2.0/launch/upcoming/?search=Starlink&limit=4&mode=list";

    /// <summary>One supplemental file, for example "starlink-g17-35".</summary>
    public static string SupGpFile(string fileName) =>
        $"https://celestrak.org/NORAD/elements/supplemental/sup-gp.php?FILE={Uri.EscapeDataString(fileName)}&FORMAT=JSON";

    /// <summary>
    /// One supplemental element set by its international designator, for
    /// example "2026-020AJ".
    /// </summary>
    public static string SupGpDesignator(string designator) =>
        $"https://celestrak.org/NORAD/elements/supplemental/sup-gp.php?INTDES={Uri.EscapeDataString(designator)}&FORMAT=JSON";

    /// <summary>
    /// One element set from Celestrak's general GP feed, by international designator.
    /// </summary>
    public static string GpDesignator(string designator) =>
        $"https://celestrak.org/NORAD/elements/gp.php?INTDES={Uri.EscapeDataString(designator)}&FORMAT=JSON";
}
