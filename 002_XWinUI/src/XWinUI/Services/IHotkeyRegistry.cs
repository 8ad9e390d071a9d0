/*
 * Declares a registry of hotkey bindings between targets and key definitions, with lookup from
 * either side, listing filtered by optional scope, binding and unbinding, start and stop calls,
 * and events.
 */
using System;
using System.Collections.Generic;

namespace XWinUI.Services;

public interface IHotkeyRegistry
{
    void Start();

    void Stop();

    HotkeyDefinition? GetBinding(HotkeyTarget target);

    IReadOnlyList<HotkeyBinding> GetBindings(HotkeyScope? scope = default);

    HotkeyTarget? FindOwner(HotkeyDefinition hotkey);

    /// <summary>
    /// Returns the overwritten owner, if any.
    /// </summary>
    HotkeyTarget? Bind(HotkeyTarget target, HotkeyDefinition hotkey);

    void Unbind(HotkeyTarget target);

    void UnbindAll(HotkeyScope scope);

    event EventHandler<HotkeyTarget>? Triggered;

    event EventHandler<HotkeyBindingChange>? BindingChanged;
}
