/*
 * Contract for counting launches, deciding whether to ask about a rating, and asking
 * asynchronously.
 */
namespace Ralsaro.Services;

using System.Threading;
using System.Threading.Tasks;

public interface IAppRatingService
{
    void RegisterLaunch();
    bool ShouldPrompt { get; }
    Task PromptAsync(CancellationToken cancellationToken = default);
}
