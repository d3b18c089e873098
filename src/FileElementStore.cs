namespace StarLink;

/// <summary>
/// Keeps one downloaded body a key, one file each under a root folder; the file's write time is
/// the time it was saved.
/// </summary>
public sealed class FileElementStore(string root)
{
    /// <summary>The saved body and when it was saved, or null when the key was never saved.</summary>
    public (string Body, DateTime SavedUtc)? Read(string key)
    {
        var path = Path.Combine(root, key);
        return File.Exists(path) ? (File.ReadAllText(path), File.GetLastWriteTimeUtc(path)) : null;
    }

    public void Write(string key, string body, DateTime savedUtc)
    {
        // The folder is made when it is first needed, so a fresh install has none.
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, key);
        File.WriteAllText(path, body);
        File.SetLastWriteTimeUtc(path, savedUtc);
    }
}
