using XWinUI.Controls;
using XWinUI.Services;

namespace Ralsaro.Services;

/// <summary>
/// Counts launches in the settings store and, once the app has been used a few times, asks the user
/// once whether they enjoy it. The answer is kept, so the question is never asked again.
/// </summary>
public sealed class AppRatingService : IAppRatingService
{
    private const string LaunchCountKey = "Rating.LaunchCount";
    private const string AnswerKey = "Rating.Enjoying";
    /// <summary>
    /// The prompt becomes possible from the fifth registered launch; only RegisterLaunch raises the
    /// count.
    /// </summary>
    private const long PromptAfterLaunches = 5;

    private readonly ISettingsStore _settings;
    private readonly IDialogService _dialogs;

    public AppRatingService(ISettingsStore settings, IDialogService dialogs)
    {
        _settings = settings;
        _dialogs = dialogs;
    }

    // Saved as long: the settings store reloads whole numbers as long.
    private long LaunchCount => _settings.ReadValue(LaunchCountKey) is long count ? count : 0;

    public void RegisterLaunch() => _settings.SaveValue(LaunchCountKey, LaunchCount + 1);

    /// <summary>
    /// Any stored bool, yes or no, stops the prompt for good; only a missing answer allows it.
    /// </summary>
    public bool ShouldPrompt => _settings.ReadValue(AnswerKey) is not bool && LaunchCount >= PromptAfterLaunches;

    public async Task PromptAsync(CancellationToken cancellationToken = default)
    {
        DialogOutcome outcome = await _dialogs.ShowAsync(
            new DialogRequest("Are you enjoying Ralsaro?", "Rate Ralsaro", DialogButtons.YesNo),
            cancellationToken);

        // Every result other than Primary saves false, which still counts as answered and ends
        // further prompts.
        _settings.SaveValue(AnswerKey, outcome.Result == DialogResult.Primary);
    }
}
