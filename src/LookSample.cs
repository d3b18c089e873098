namespace StarLink;

/// <summary>
/// One sample of a satellite as seen by an observer: where it is in the
/// observer's sky at an instant, and its position components in kilometres.
/// </summary>
/// <param name="Utc">The instant these geometry values refer to.</param>
/// <param name="AzimuthDeg">Degrees, 0 = true north, increasing eastward.</param>
/// <param name="ElevationDeg">Degrees above the horizon at the observer.</param>
/// <param name="Xkm">Position component, kilometres.</param>
/// <param name="Ykm">Position component, kilometres.</param>
/// <param name="Zkm">Position component, kilometres.</param>
public readonly record struct LookSample(
    DateTime Utc,
    double AzimuthDeg,
    double ElevationDeg,
    double Xkm,
    double Ykm,
    double Zkm);
