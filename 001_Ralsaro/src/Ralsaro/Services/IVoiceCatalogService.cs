/*
 * Contract for loading the available voice profiles asynchronously and getting the natural voice
 * profile directly.
 */
namespace Ralsaro.Services;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralsaro.Models;

public interface IVoiceCatalogService
{
    Task<IReadOnlyList<VoiceProfile>> GetVoicesAsync(CancellationToken cancellationToken);
    VoiceProfile GetNaturalVoice();
}
