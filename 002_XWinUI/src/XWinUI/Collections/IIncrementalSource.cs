using System.Threading;
using System.Threading.Tasks;

namespace XWinUI.Collections;

/// <summary>
/// Defines a paged data source.
/// </summary>
/// <typeparam name="TItem">The element type produced by the source.</typeparam>
public interface IIncrementalSource<TItem>
{
    /// <summary>
    /// Fetches the next page of data.
    /// </summary>
    /// <param name="cancellationToken">Cancels an in-flight fetch.</param>
    Task<IncrementalPage<TItem>> GetNextPageAsync(object continuation, CancellationToken cancellationToken = default);
}
