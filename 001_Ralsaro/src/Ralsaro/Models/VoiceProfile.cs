/*
 * Describes one selectable voice: its display fields, the model id and remote file it needs, a
 * pitch value, and an Order that defaults to int.MaxValue.
 */
namespace Ralsaro.Models;

public sealed record VoiceProfile(string Id,
                                  string DisplayName,
                                  string Gender,
                                  string Category,
                                  string Description,
                                  string AvatarPath,
                                  string ModelId,
                                  string RemoteFile,
                                  int Pitch,
                                  int Order = int.MaxValue);
