namespace StarLink;

/// <summary>
/// Why a train shows no pass. The declaration order is the ranking TrainSearch.Prefer uses, the
/// first one winning; None comes first so it is the default.
/// </summary>
public enum EmptyReason
{
    None,
    Daylight,
    Shadow,
    Low,
    Missing,
}
