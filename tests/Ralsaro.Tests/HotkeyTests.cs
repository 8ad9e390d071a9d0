using Microsoft.Extensions.Logging.Abstractions;
using Ralsaro.Services;
using Windows.System;
using XWinUI.Services;
using Xunit;

namespace Ralsaro.Tests;

public class HotkeyTests
{
    private static readonly HotkeyDefinition CtrlAltK = new(Ctrl: true, Alt: true, Shift: false, Win: false, VirtualKey.K);
    private static readonly HotkeyDefinition CtrlF1 = new(Ctrl: true, Alt: false, Shift: false, Win: false, VirtualKey.F1);

    private static readonly HotkeyTarget Robot = new(AppHotkeyScope.Voice, "robot");
    private static readonly HotkeyTarget Whisper = new(AppHotkeyScope.Voice, "whisper");
    private static readonly HotkeyTarget Airhorn = new(AppHotkeyScope.Soundboard, "airhorn");

    [Fact]
    public void Bind_GivesTheChordToTheTarget()
    {
        var (registry, _) = Started(new MemorySettings());
        var changes = Changes(registry);

        Assert.Null(registry.Bind(Robot, CtrlAltK));

        Assert.Equal(CtrlAltK, registry.GetBinding(Robot));
        Assert.Equal(Robot, registry.FindOwner(CtrlAltK));
        Assert.Equal([new HotkeyBindingChange(Robot, CtrlAltK)], changes);
    }

    [Fact]
    public void Bind_ChordOwnedElsewhere_MovesItAndReturnsThePreviousOwner()
    {
        var (registry, _) = Started(new MemorySettings());
        registry.Bind(Robot, CtrlAltK);
        var changes = Changes(registry);

        Assert.Equal(Robot, registry.Bind(Airhorn, CtrlAltK));

        Assert.Null(registry.GetBinding(Robot));
        Assert.Equal(Airhorn, registry.FindOwner(CtrlAltK));
        Assert.Equal([new HotkeyBindingChange(Robot, null), new HotkeyBindingChange(Airhorn, CtrlAltK)], changes);
    }

    [Fact]
    public void Unbind_RemovesTheBinding()
    {
        var (registry, _) = Started(new MemorySettings());
        registry.Bind(Robot, CtrlAltK);
        var changes = Changes(registry);

        registry.Unbind(Robot);

        Assert.Null(registry.GetBinding(Robot));
        Assert.Null(registry.FindOwner(CtrlAltK));
        Assert.Equal([new HotkeyBindingChange(Robot, null)], changes);
    }

    [Fact]
    public void UnbindAll_ClearsOneScopeWithOneChangePerTarget()
    {
        var (registry, _) = Started(new MemorySettings());
        registry.Bind(Robot, CtrlAltK);
        registry.Bind(Whisper, CtrlF1);
        var hornKey = CtrlAltK with { Key = VirtualKey.H };
        registry.Bind(Airhorn, hornKey);
        var changes = Changes(registry);

        registry.UnbindAll(AppHotkeyScope.Voice);

        Assert.Empty(registry.GetBindings(AppHotkeyScope.Voice));
        Assert.Equal([new HotkeyBinding(Airhorn, hornKey)], registry.GetBindings());
        Assert.Equal([new HotkeyBindingChange(Robot, null), new HotkeyBindingChange(Whisper, null)], changes);
    }

    [Fact]
    public void Start_LoadsTheBindingsSavedByAnEarlierRun()
    {
        var settings = new MemorySettings();
        var (first, _) = Started(settings);
        first.Bind(Robot, CtrlAltK);
        first.Bind(Airhorn, CtrlF1);

        var (second, keyboard) = Started(settings.Reload());

        Assert.True(keyboard.IsStarted);
        Assert.Equal(CtrlAltK, second.GetBinding(Robot));
        Assert.Equal(CtrlF1, second.GetBinding(Airhorn));
    }

    [Fact]
    public void PressedChord_TriggersOnlyItsOwner()
    {
        var (registry, keyboard) = Started(new MemorySettings());
        registry.Bind(Airhorn, CtrlAltK);
        var triggered = new List<HotkeyTarget>();
        registry.Triggered += (_, target) => triggered.Add(target);

        keyboard.Press(CtrlF1);
        keyboard.Press(CtrlAltK);

        Assert.Equal([Airhorn], triggered);
    }

    [Theory]
    [InlineData(true, false, false, false, VirtualKey.K, HotkeyRejection.None)]
    [InlineData(false, false, true, false, VirtualKey.K, HotkeyRejection.NeedsModifier)]
    [InlineData(false, true, false, false, VirtualKey.F4, HotkeyRejection.Reserved)]
    // More modifiers than the reserved chord still hit it (Ctrl+Shift+Esc opens Task Manager).
    [InlineData(true, false, true, false, VirtualKey.Escape, HotkeyRejection.Reserved)]
    public void Validate_AcceptsOnlyFreeChordsWithCtrlAltOrWin(bool ctrl, bool alt, bool shift, bool win, VirtualKey key, HotkeyRejection expected)
    {
        Assert.Equal(expected, HotkeyPolicy.Validate(new HotkeyDefinition(ctrl, alt, shift, win, key)));
    }

    [Fact]
    public void IsCancel_OnlyForEscOnItsOwn()
    {
        var escape = new HotkeyDefinition(Ctrl: false, Alt: false, Shift: false, Win: false, VirtualKey.Escape);

        Assert.True(HotkeyPolicy.IsCancel(escape));
        Assert.False(HotkeyPolicy.IsCancel(escape with { Alt = true }));
    }

    private static (HotkeyRegistry Registry, FakeKeyboard Keyboard) Started(MemorySettings settings)
    {
        var keyboard = new FakeKeyboard();
        var registry = new HotkeyRegistry(settings, keyboard, NullLogger<HotkeyRegistry>.Instance);
        registry.Start();
        return (registry, keyboard);
    }

    private static List<HotkeyBindingChange> Changes(HotkeyRegistry registry)
    {
        var changes = new List<HotkeyBindingChange>();
        registry.BindingChanged += (_, change) => changes.Add(change);
        return changes;
    }
}
