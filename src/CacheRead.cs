namespace StarLink;

/// <summary>
/// What ElementCache.ReadAsync found: the body (null when there is none) and whether the
/// download it needed failed.
/// </summary>
public sealed record CacheRead(string? Body, bool Failed);
