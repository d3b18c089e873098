using System.Text.Json;
using System.Text.RegularExpressions;

namespace StarLink;

/// <summary>
/// Reads Celestrak's JSON element sets and tells what a train's sets say about it.
/// </summary>
public static partial class ElementSets
{
    /// <summary>"2026-020" at the start of "2026-020AJ": year and launch of the year.</summary>
    [GeneratedRegex(@"^\d{4}-\d{3}")]
    private static partial Regex DesignatorPattern();

    /// <summary>
    /// The sets of a Celestrak JSON array. Celestrak answers "No GP data found" as plain text, so
    /// a body that is not an array gives none, as LaunchNames.Parse does for a non-object.
    /// </summary>
    public static IReadOnlyList<OrbitalElements> Parse(string body)
    {
        if (string.IsNullOrWhiteSpace(body) || !body.TrimStart().StartsWith('['))
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<OrbitalElements>>(body) ?? [];
    }

    /// <summary>
    /// Before the satellites are tracked one by one, Celestrak publishes a train as one stack: a
    /// single set, or copies that share the first one's epoch and place along the orbit (a single
    /// set shares them with itself).
    /// </summary>
    public static bool IsStack(IReadOnlyList<OrbitalElements> elements) =>
        elements.All(e =>
            e.EpochUtc == elements[0].EpochUtc && e.ArgumentOfLatitudeDeg == elements[0].ArgumentOfLatitudeDeg);

    /// <summary>The launch part of an object's id, "2026-020" of "2026-020AJ"; null when it has none.</summary>
    public static string? Designator(string objectId)
    {
        var match = DesignatorPattern().Match(objectId);
        return match.Success ? match.Value : null;
    }
}
