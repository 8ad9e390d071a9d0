/*
 * Reads the voice catalog JSON from Assets/voices under the app's base directory and turns its
 * categories into one flat list of voice profiles, each tagged with its category name. Voices with
 * no model are logged and dropped. The fixed "natural" passthrough profile is returned on its own
 * by GetNaturalVoice and is not added to the catalog list.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Ralsaro.Models;
using XWinUI.Helpers;

namespace Ralsaro.Services;

public sealed class VoiceCatalogService : IVoiceCatalogService
{
    private static readonly string CatalogPath = Path.Combine(AppContext.BaseDirectory, "Assets", "voices", "voices.json");

    /// <summary>
    /// Category, model and file are empty, pitch is 0, and the order is int.MaxValue, the same
    /// fallback order that catalog voices get when they have no order.
    /// </summary>
    private static readonly VoiceProfile NaturalVoice = new(
        "natural",
        "Real voice",
        "No effect",
        string.Empty,
        "Your real microphone voice, passed through with no AI conversion.",
        "ms-appx:///Assets/voices/avatars/natural.jpg",
        string.Empty,
        string.Empty,
        0,
        int.MaxValue);

    private readonly ILogger<VoiceCatalogService> _logger;

    public VoiceCatalogService(ILogger<VoiceCatalogService> logger)
    {
        _logger = logger;
    }

    public VoiceProfile GetNaturalVoice() => NaturalVoice;

    public async Task<IReadOnlyList<VoiceProfile>> GetVoicesAsync(CancellationToken cancellationToken)
    {
        // This check runs before the file is touched, and the read itself also observes the token.
        cancellationToken.ThrowIfCancellationRequested();

        string json = await File.ReadAllTextAsync(CatalogPath, cancellationToken).ConfigureAwait(false);
        List<CategoryEntry>? categories = XJson.Deserialize<List<CategoryEntry>>(json);
        // A JSON document that is just null gives an empty result rather than an error.
        if (categories is null)
            return Array.Empty<VoiceProfile>();

        List<VoiceProfile> voices = new();
        foreach (CategoryEntry category in categories)
        {
            if (category.Voices is null)
                continue;

            foreach (VoiceEntry v in category.Voices)
            {
                // A null, empty or whitespace model skips that voice, so the result can hold fewer
                // entries than the file.
                if (string.IsNullOrWhiteSpace(v.Model))
                {
                    _logger.LogWarning("Voice '{VoiceName}' (id {VoiceId}) has no model and was skipped.", v.Name, v.Id);
                    continue;
                }

                voices.Add(new VoiceProfile(
                    v.Id.ToString(),
                    v.Name,
                    v.Gender,
                    category.Name,
                    v.Description,
                    "ms-appx:///" + v.Avatar.TrimStart('/'),
                    v.Model,
                    v.File ?? string.Empty,
                    v.Pitch,
                    v.Order ?? int.MaxValue));
            }
        }

        return voices;
    }

    private sealed class CategoryEntry
    {
        [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("voices")] public List<VoiceEntry>? Voices { get; set; }
    }

    private sealed class VoiceEntry
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
        [JsonPropertyName("gender")] public string Gender { get; set; } = string.Empty;
        [JsonPropertyName("avatar")] public string Avatar { get; set; } = string.Empty;
        [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
        [JsonPropertyName("model")] public string? Model { get; set; }
        [JsonPropertyName("file")] public string? File { get; set; }
        [JsonPropertyName("order")] public int? Order { get; set; }
        /// <summary>
        /// A missing pitch deserializes as 0.
        /// </summary>
        [JsonPropertyName("pitch")] public int Pitch { get; set; }
    }
}
