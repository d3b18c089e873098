using System.Text.Json.Serialization;

namespace StarLink;

/// <summary>
/// One Celestrak GP element set, as its JSON (OMM) gives it.
/// </summary>
public sealed record OrbitalElements
{
    [JsonPropertyName("OBJECT_NAME")] public string Name { get; init; } = "";

    /// <summary>The international designator with its piece, for example "2026-020AJ".</summary>
    [JsonPropertyName("OBJECT_ID")] public string ObjectId { get; init; } = "";

    [JsonPropertyName("NORAD_CAT_ID")] public long CatalogId { get; init; }

    /// <summary>Celestrak writes EPOCH in UTC with no offset, so it is marked UTC as read.</summary>
    [JsonPropertyName("EPOCH")]
    public DateTime EpochUtc { get; init => field = DateTime.SpecifyKind(value, DateTimeKind.Utc); }

    [JsonPropertyName("MEAN_MOTION_DOT")] public double MeanMotionDot { get; init; }
    [JsonPropertyName("MEAN_MOTION_DDOT")] public double MeanMotionDdot { get; init; }
    [JsonPropertyName("BSTAR")] public double Bstar { get; init; }
    [JsonPropertyName("ELEMENT_SET_NO")] public int ElementSetNumber { get; init; }
    [JsonPropertyName("INCLINATION")] public double InclinationDeg { get; init; }
    [JsonPropertyName("RA_OF_ASC_NODE")] public double RaanDeg { get; init; }
    [JsonPropertyName("ECCENTRICITY")] public double Eccentricity { get; init; }
    [JsonPropertyName("ARG_OF_PERICENTER")] public double ArgPerigeeDeg { get; init; }
    [JsonPropertyName("MEAN_ANOMALY")] public double MeanAnomalyDeg { get; init; }
    [JsonPropertyName("MEAN_MOTION")] public double MeanMotionRevPerDay { get; init; }

    /// <summary>
    /// Where the satellite is along its orbit. The orbits are near-circular, so perigee plus mean
    /// anomaly is close enough to order a train and to tell a stack.
    /// </summary>
    public double ArgumentOfLatitudeDeg => Angle.Wrap360(ArgPerigeeDeg + MeanAnomalyDeg);
}
