using System.Threading;
using System.Threading.Tasks;

namespace XWinUI.Services;

/// <summary>
/// Generic key/value persistence.
/// </summary>
public interface IDataStore
{
    /// <summary>
    /// The name is the key shared by SaveAsync, LoadAsync, ExistsAsync and DeleteAsync.
    /// </summary>
    Task SaveAsync<T>(string name, T data, CancellationToken token);

    /// <summary>
    /// Loads the object saved under <paramref name="name"/>.
    /// </summary>
    Task<T> LoadAsync<T>(string name, CancellationToken token);

    /// <summary>True when data has been saved under <paramref name="name"/>.</summary>
    Task<bool> ExistsAsync(string name, CancellationToken token);

    Task DeleteAsync(string name, CancellationToken token);
}
