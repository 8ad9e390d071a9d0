using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using XWinUI.Helpers;

namespace XWinUI.Services;

/// <summary>
/// One instance per folder, each owning that folder's own per-file locks. Per-file rather than
/// one store-wide lock: different keys never contend, and don't queue behind another file's I/O.
/// Each acquisition retains the lock until its own write has atomically replaced the target.
/// </summary>
internal sealed class DataStore : IDataStore
{
    private const string Extension = ".json";
    private const string TempSuffix = ".tmp";

    private readonly string _folderPath;
    /// <summary>
    /// Keys are full file paths compared case-insensitively, so "prefs", "Prefs" and "prefs.json"
    /// all share one semaphore. Entries are never removed, so each distinct name keeps its
    /// semaphore for the store's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new(StringComparer.OrdinalIgnoreCase);

    public DataStore(string folderPath) => _folderPath = folderPath;

    public async Task SaveAsync<T>(string name, T data, CancellationToken token)
    {
        // This runs outside the try, so an invalid name throws ArgumentException directly rather
        // than DataStoreException.
        var targetPath = PathFor(name);
        var gate = _fileLocks.GetOrAdd(targetPath, _ => new SemaphoreSlim(1, 1));
        // The wait comes before the try, so a cancelled wait never reaches the finally and never
        // releases a gate it didn't take.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Serialize first: a type the serializer can't handle throws here, before
            // anything touches the disk.
            var json = XJson.Serialize(data);

            // The folder can't be assumed to exist, so create it before writing.
            Directory.CreateDirectory(_folderPath);

            // Write-then-replace: a fixed sibling temp path (always overwritten, never strewn
            // about) swapped in by File.Move. A half-written file must never become the file
            // the next run loads.
            var tempPath = targetPath + TempSuffix;
            var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous);
            // The stream must be closed before File.Move, because the temp file is held with
            // FileShare.None.
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(json), token).ConfigureAwait(false);
                // The flush happens before the move so the bytes are on disk before the rename
                // makes them the target.
                stream.Flush(flushToDisk: true);
            }

            File.Move(tempPath, targetPath, overwrite: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so callers can tell a cancel from a failure.
            throw new DataStoreException($"Failed to save '{name}'.", ex);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<T?> LoadAsync<T>(string name, CancellationToken token)
    {
        var path = PathFor(name);
        var gate = _fileLocks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (!File.Exists(path))
            {
                // A missing file is not an error and yields default(T). For a value type, that
                // can't be told apart from a stored default.
                return default;
            }

            var json = await File.ReadAllTextAsync(path, token).ConfigureAwait(false);
            try
            {
                return XJson.Deserialize<T>(json);
            }
            catch (JsonException ex)
            {
                throw new DataStoreException($"The stored data for '{name}' is corrupt and could not be read.", ex);
            }
        }
        catch (DataStoreException)
        {
            // This keeps the corrupt-data message from being rewrapped as a generic load failure.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new DataStoreException($"Failed to load '{name}'.", ex);
        }
        finally
        {
            gate.Release();
        }
    }

    public Task<bool> ExistsAsync(string name, CancellationToken token)
        => Task.FromResult(File.Exists(PathFor(name)));

    public async Task DeleteAsync(string name, CancellationToken token)
    {
        var path = PathFor(name);
        var gate = _fileLocks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Deleting a name that isn't stored does nothing.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new DataStoreException($"Failed to delete '{name}'.", ex);
        }
        finally
        {
            gate.Release();
        }
    }

    private string PathFor(string name) => Path.Combine(_folderPath, NormalizeName(name));

    private static string NormalizeName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Never auto-repair a would-be traversal ("../escape"): every data name is a bare file
        // name, so rejecting anything with a separator or invalid file-name character keeps the
        // store folder as the one boundary.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException(
                $"Data name '{name}' must be a bare file name with no path separators or invalid characters.",
                nameof(name));
        }

        // "prefs" becomes "prefs.json", while "prefs.JSON" is kept as is.
        return name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ? name : name + Extension;
    }
}
