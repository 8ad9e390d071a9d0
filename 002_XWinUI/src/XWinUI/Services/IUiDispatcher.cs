/*
 * Declares a thread-access check plus fire-and-forget and awaitable posting of work.
 */
using System;
using System.Threading.Tasks;

namespace XWinUI.Services;

public interface IUiDispatcher
{
    bool HasThreadAccess { get; }

    void Post(Action action);

    Task PostAsync(Func<Task> action);

    Task<T> PostAsync<T>(Func<Task<T>> action);
}
