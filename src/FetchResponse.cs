namespace StarLink;

/// <summary>What one download gave: the HTTP status and body, or 0 and "" when it failed.</summary>
public sealed record FetchResponse(int Status, string Body);
