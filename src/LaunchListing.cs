namespace StarLink;

/// <summary>
/// One Starlink launch as thespacedevs.com describes it: when it flew or
/// flies, and its status.
/// </summary>
public sealed record LaunchListing(string Id, string Name, DateTime NetUtc, string Status);
