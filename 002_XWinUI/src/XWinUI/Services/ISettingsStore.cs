/*
 * Declares reading, saving and removing settings values by string key.
 */
namespace XWinUI.Services;

public interface ISettingsStore
{
    object ReadValue(string key);

    void SaveValue(string key, object? value);

    void RemoveKey(string key);
}
