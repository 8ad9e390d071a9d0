using System.Text.Json;
using Microsoft.Extensions.Logging;
using XWinUI.Helpers;

namespace XWinUI.Services;

/// <summary>
/// The hotkey bindings, one chord per target and one owner per chord, saved in the settings store.
/// Watches <see cref="IGlobalHotkeyService"/> once started and raises <see cref="Triggered"/> when
/// a bound chord is pressed. Used on the UI thread; every event is raised on the caller's thread.
/// </summary>
public sealed class HotkeyRegistry : IHotkeyRegistry
{
    private const string BindingsKey = "Hotkeys.Bindings";

    private readonly ISettingsStore _settingsStore;
    private readonly IGlobalHotkeyService _globalHotkeyService;
    private readonly ILogger<HotkeyRegistry> _logger;
    private readonly Dictionary<HotkeyTarget, HotkeyDefinition> _bindings = new();

    private bool _isLoaded;
    private bool _isStarted;

    public HotkeyRegistry(
        ISettingsStore settingsStore,
        IGlobalHotkeyService globalHotkeyService,
        ILogger<HotkeyRegistry> logger)
    {
        _settingsStore = settingsStore;
        _globalHotkeyService = globalHotkeyService;
        _logger = logger;
    }

    public event EventHandler<HotkeyTarget>? Triggered;

    public event EventHandler<HotkeyBindingChange>? BindingChanged;

    public void Start()
    {
        if (_isStarted)
        {
            return;
        }

        if (!_isLoaded)
        {
            Load();
            _isLoaded = true;
        }

        _globalHotkeyService.Pressed += OnPressed;
        _globalHotkeyService.Start();
        _isStarted = true;
    }

    public void Stop()
    {
        if (!_isStarted)
        {
            return;
        }

        _globalHotkeyService.Pressed -= OnPressed;
        _globalHotkeyService.Stop();
        _isStarted = false;
    }

    public HotkeyDefinition? GetBinding(HotkeyTarget target) =>
        _bindings.TryGetValue(target, out var hotkey) ? hotkey : null;

    public IReadOnlyList<HotkeyBinding> GetBindings(HotkeyScope? scope = default) =>
        _bindings
            .Where(pair => scope is null || pair.Key.Scope == scope)
            .Select(pair => new HotkeyBinding(pair.Key, pair.Value))
            .ToList();

    public HotkeyTarget? FindOwner(HotkeyDefinition hotkey)
    {
        foreach (var (target, bound) in _bindings)
        {
            if (bound == hotkey)
            {
                return target;
            }
        }

        return null;
    }

    public HotkeyTarget? Bind(HotkeyTarget target, HotkeyDefinition hotkey)
    {
        var previousOwner = FindOwner(hotkey);
        if (previousOwner == target)
        {
            return null;
        }

        if (previousOwner is { } owner)
        {
            _bindings.Remove(owner);
        }

        _bindings[target] = hotkey;
        Save();

        if (previousOwner is { } overwritten)
        {
            BindingChanged?.Invoke(this, new HotkeyBindingChange(overwritten, null));
        }

        BindingChanged?.Invoke(this, new HotkeyBindingChange(target, hotkey));
        return previousOwner;
    }

    public void Unbind(HotkeyTarget target)
    {
        if (!_bindings.Remove(target))
        {
            return;
        }

        Save();
        BindingChanged?.Invoke(this, new HotkeyBindingChange(target, null));
    }

    public void UnbindAll(HotkeyScope scope)
    {
        var targets = _bindings.Keys.Where(target => target.Scope == scope).ToList();
        if (targets.Count == 0)
        {
            return;
        }

        foreach (var target in targets)
        {
            _bindings.Remove(target);
        }

        Save();
        foreach (var target in targets)
        {
            BindingChanged?.Invoke(this, new HotkeyBindingChange(target, null));
        }
    }

    private void OnPressed(object? sender, HotkeyDefinition hotkey)
    {
        if (FindOwner(hotkey) is { } owner)
        {
            Triggered?.Invoke(this, owner);
        }
    }

    private void Load()
    {
        if (_settingsStore.ReadValue(BindingsKey) is not string json)
        {
            return;
        }

        List<HotkeyBindingEntry>? entries;
        try
        {
            entries = XJson.Deserialize<List<HotkeyBindingEntry>>(json);
        }
        catch (JsonException ex)
        {
            // The settings file is hand-editable; a broken entry must not stop the app starting.
            _logger.LogWarning(ex, "Saved hotkeys could not be read; starting with none.");
            return;
        }

        foreach (var entry in entries ?? [])
        {
            _bindings[new HotkeyTarget(entry.Scope, entry.Id)] = entry.Hotkey;
        }
    }

    private void Save() =>
        _settingsStore.SaveValue(BindingsKey, XJson.Serialize(
            _bindings.Select(pair => new HotkeyBindingEntry(pair.Key.Scope, pair.Key.Id, pair.Value)).ToList()));
}
