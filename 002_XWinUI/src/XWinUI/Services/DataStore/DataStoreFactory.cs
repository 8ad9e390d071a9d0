using System.Collections.Concurrent;
using XWinUI.Platform;

namespace XWinUI.Services;

public sealed class DataStoreFactory : IDataStoreFactory
{
    /// <summary>
    /// Each folder maps to exactly one DataStore. Two instances on one folder would hold separate
    /// locks and not serialize against each other.
    /// </summary>
    private readonly ConcurrentDictionary<string, IDataStore> _stores = new(StringComparer.OrdinalIgnoreCase);

    public IDataStore ForLocalFolder(string? subfolder = null)
    {
        var local = AppStoragePaths.LocalFolder;
        // Only null means the local folder itself. Empty or whitespace is rejected below rather
        // than treated as null.
        if (subfolder is null)
        {
            return GetOrCreate(local);
        }

        // A subfolder is a single bare name, never a nested or escaping path: reuse the same
        // reject-anything-with-a-separator rule DataStore applies to a data name, so two spellings
        // ("cache" vs "cache/") can never split one folder into two different lock sets.
        if (string.IsNullOrWhiteSpace(subfolder) || subfolder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException($"Subfolder '{subfolder}' must be a single bare folder name.", nameof(subfolder));
        }

        return GetOrCreate(Path.Combine(local, subfolder));
    }

    public IDataStore ForFolder(string absolutePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(absolutePath);

        // A relative path would silently depend on the current working directory at the time a
        // store is first requested, which isn't a stable key for a process-wide cache.
        if (!Path.IsPathFullyQualified(absolutePath))
        {
            throw new ArgumentException($"Path '{absolutePath}' must be absolute; a relative path would silently depend on the process working directory.", nameof(absolutePath));
        }

        // GetFullPath collapses "." and ".." segments, so "C:\data\..\data" and "C:\data" share
        // one store.
        return GetOrCreate(Path.GetFullPath(absolutePath));
    }

    private IDataStore GetOrCreate(string path)
        => _stores.GetOrAdd(Path.TrimEndingDirectorySeparator(path), p => new DataStore(p));
}
