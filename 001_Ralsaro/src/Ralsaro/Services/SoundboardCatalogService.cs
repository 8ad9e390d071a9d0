using Ralsaro.Models;
using XWinUI.Helpers;

namespace Ralsaro.Services;

/// <summary>
/// The soundboard clips bundled with the app, read from the catalog file in the app folder. Each entry is a
/// <see cref="SoundboardClip"/> as is: <c>FilePath</c> is relative to the app folder, <c>Icon</c> an app path to an SVG.
/// </summary>
public sealed class SoundboardCatalogService : ISoundboardCatalogService
{
    private static readonly string CatalogPath = Path.Combine(AppContext.BaseDirectory, "Assets", "soundboard", "soundboard.json");

    public async Task<IReadOnlyList<SoundboardClip>> GetClipsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        string json = await File.ReadAllTextAsync(CatalogPath, cancellationToken).ConfigureAwait(false);
        return XJson.Deserialize<List<SoundboardClip>>(json) ?? [];
    }
}
