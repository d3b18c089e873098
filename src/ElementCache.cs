namespace StarLink;

/// <summary>
/// Downloads through a store, so each feed is asked at most once in two hours: the "cache 2h"
/// that Feeds.UserAgent promises the feed operators.
/// </summary>
public sealed class ElementCache(
    FileElementStore store,
    Func<DateTime> clock,
    Func<string, CancellationToken, Task<FetchResponse>> fetch)
{
    private static readonly TimeSpan FreshFor = TimeSpan.FromHours(2);

    /// <summary>
    /// A saved body younger than two hours comes back without a download, unless forceRefresh.
    /// Otherwise the feed is asked; a failed answer gives the saved body, if any, marked Failed.
    /// </summary>
    public async Task<CacheRead> ReadAsync(
        string key, string url, CancellationToken cancellationToken, bool forceRefresh)
    {
        var saved = store.Read(key);
        if (!forceRefresh && saved is { } fresh && clock() - fresh.SavedUtc < FreshFor)
        {
            return new CacheRead(fresh.Body, false);
        }

        var response = await fetch(url, cancellationToken);
        if (response.Status == 200 && !string.IsNullOrEmpty(response.Body))
        {
            store.Write(key, response.Body, clock());
            return new CacheRead(response.Body, false);
        }

        return new CacheRead(saved?.Body, true);
    }
}
