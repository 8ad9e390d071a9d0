/*
 * Contract for deciding whether the startup guide should show, and showing it asynchronously.
 */
namespace Ralsaro.Services;

using System.Threading;
using System.Threading.Tasks;

public interface IStartupGuideService
{
    bool ShouldShow { get; }
    Task ShowAsync(CancellationToken cancellationToken = default);
}
