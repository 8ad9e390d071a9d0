using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using XWinUI.Platform;

namespace XWinUI.Services;

public sealed class SettingsStore : ISettingsStore
{
    private const string FileName = "settings.json";
    private const string BackupSuffix = ".bak";

    private readonly ILogger<SettingsStore> _logger;
    private readonly string _filePath;
    private readonly Dictionary<string, object?> _values;
    private readonly object _gate = new();

    public SettingsStore(ILogger<SettingsStore> logger)
    {
        _logger = logger;
        _filePath = Path.Combine(AppStoragePaths.LocalFolder, FileName);
        _values = Load(_filePath, logger);
    }

    public object? ReadValue(string key)
    {
        lock (_gate)
        {
            _values.TryGetValue(key, out var value);
            return value;
        }
    }

    public void SaveValue(string key, object? value)
    {
        lock (_gate)
        {
            _values[key] = value;
            Persist();
        }
    }

    public void RemoveKey(string key)
    {
        lock (_gate)
        {
            if (_values.Remove(key))
            {
                Persist();
            }
        }
    }

    /// <summary>
    /// Writes to a ".tmp" sibling and swaps it into place with a replace that keeps the current
    /// file as a ".bak". A crash or power loss mid-write can then only ever lose the newest save:
    /// the previous good file and a complete backup of it always survive.
    /// </summary>
    private void Persist()
    {
        try
        {
            var json = JsonSerializer.Serialize(_values, WriteOptions);
            var temporaryPath = _filePath + ".tmp";
            File.WriteAllText(temporaryPath, json);
            if (File.Exists(_filePath))
            {
                File.Replace(temporaryPath, _filePath, _filePath + BackupSuffix);
            }
            else
            {
                File.Move(temporaryPath, _filePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Disk full, a yanked drive, or a read-only folder: keep serving the in-memory values.
            _logger.LogError(ex, "Settings could not be saved to {FilePath}; in-memory value is intact but will not survive a restart.", _filePath);
        }
    }

    /// <summary>
    /// Loads the main file, falling back to the backup a crash-safe Persist leaves behind when the
    /// main file is missing or unreadable; a first run (or an unrecoverable store) just starts
    /// empty.
    /// </summary>
    private static Dictionary<string, object?> Load(string path, ILogger logger)
    {
        if (TryLoadFile(path, logger) is { } values)
        {
            return values;
        }

        if (TryLoadFile(path + BackupSuffix, logger) is { } backup)
        {
            logger.LogWarning("Settings restored from backup {BackupPath}; the main file was missing or unreadable.", path + BackupSuffix);
            return backup;
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal);
    }

    private static Dictionary<string, object?>? TryLoadFile(string path, ILogger logger)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
            if (raw is null)
            {
                return null;
            }

            var values = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var pair in raw)
            {
                values[pair.Key] = ToClrValue(pair.Value);
            }

            return values;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning(ex, "Settings could not be read from {FilePath}.", path);
            return null;
        }
    }

    internal static object? ToClrValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        // JSON has one number type; prefer an exact integer so a stored int doesn't come back a double.
        JsonValueKind.Number => element.TryGetInt64(out var i) ? (object)i : element.GetDouble(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        // Nested object/array: keep the raw JSON text rather than guessing a CLR shape.
        _ => element.GetRawText(),
    };

    // The settings file is a small, human-editable artifact, so it is written indented.
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
}
