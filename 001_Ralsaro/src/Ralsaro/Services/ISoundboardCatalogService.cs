/*
 * Contract for loading the list of soundboard clips asynchronously, with cancellation.
 */
namespace Ralsaro.Services;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralsaro.Models;

public interface ISoundboardCatalogService
{
    Task<IReadOnlyList<SoundboardClip>> GetClipsAsync(CancellationToken cancellationToken);
}
