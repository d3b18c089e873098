using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StarLink;

/// <summary>
/// A Starlink launch is named for the group it carried, for example
/// "... | Starlink Group 17-35". Celestrak files a launch's satellites as
/// "starlink-g17-35". The group number is the link between the two.
/// </summary>
public static partial class LaunchNames
{
    /// <summary>
    /// Spaces around the dash are optional and case is ignored, so "starlink group 17 - 35" also
    /// matches; the first match in the name wins.
    /// </summary>
    [GeneratedRegex(@"Starlink Group\s+(\d+)\s*-\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex GroupPattern();

    /// <summary>Finds "Group 17-35" inside a launch name, wherever it sits.</summary>
    public static bool TryGroup(string launchName, out int shell, out int number)
    {
        var match = GroupPattern().Match(launchName);
        if (!match.Success)
        {
            shell = 0;
            number = 0;
            return false;
        }

        // The groups hold digits only, so parsing fails only on a number too large for int, which
        // throws OverflowException.
        shell = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        number = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>The Celestrak supplemental file that holds a group's satellites.</summary>
    public static string FileName(int shell, int number) =>
        string.Create(CultureInfo.InvariantCulture, $"starlink-g{shell}-{number}");

    /// <summary>"Starlink Group 17-35", named the way the launch names it.</summary>
    public static string Display(int shell, int number) =>
        string.Create(CultureInfo.InvariantCulture, $"Starlink Group {shell}-{number}");

    /// <summary>Reads thespacedevs.com's launch list into listings.</summary>
    public static IReadOnlyList<LaunchListing> Parse(string json)
    {
        // A body that is blank or does not open as a JSON object yields an empty list instead of
        // reaching JsonDocument.Parse, which would throw.
        if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith('{'))
        {
            return [];
        }

        using var document = JsonDocument.Parse(json);
        // A root with no "results" array also yields an empty list; any other missing property
        // below throws.
        if (!document.RootElement.TryGetProperty("results", out var results))
        {
            return [];
        }

        List<LaunchListing> listings = [];
        foreach (var launch in results.EnumerateArray())
        {
            string name = launch.GetProperty("name").GetString() ?? "";
            // Only launches whose name carries a "Starlink Group N-M" tag are kept, since without
            // it no Celestrak file can be named.
            if (!TryGroup(name, out _, out _))
            {
                continue;
            }

            // An offset in "net" is converted to UTC and a time without one is read as UTC, so
            // NetUtc compares directly with nowUtc.
            DateTime net = DateTime.Parse(
                launch.GetProperty("net").GetString() ?? "",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            string status = launch.GetProperty("status").GetProperty("name").GetString() ?? "";
            listings.Add(new LaunchListing(
                launch.GetProperty("id").GetString() ?? "", name, net, status));
        }

        return listings;
    }

    /// <summary>The launch the "prior launch" control should target.</summary>
    public static LaunchListing? NewestSuccessful(
        IReadOnlyList<LaunchListing> listings, DateTime nowUtc, int days) =>
        listings
            .Where(listing => listing.Status.Equals("Launch Successful", StringComparison.Ordinal))
            .Where(listing =>
                listing.NetUtc <= nowUtc &&
                listing.NetUtc >= nowUtc.AddDays(-days))
            .OrderByDescending(listing => listing.NetUtc)
            .FirstOrDefault();

    /// <summary>The launch the "upcoming launch" control should target.</summary>
    public static LaunchListing? NextUpcoming(
        IReadOnlyList<LaunchListing> listings, DateTime nowUtc) =>
        listings
            .Where(listing => listing.NetUtc > nowUtc)
            .Where(listing => !listing.Status.Contains("Failure", StringComparison.OrdinalIgnoreCase))
            .OrderBy(listing => listing.NetUtc)
            .FirstOrDefault();
}
