/*
 * Contract for microphone access: the current allowed state, an event when it changes, and an
 * async check that returns whether access is allowed.
 */
namespace Ralsaro.Services;

using System;
using System.Threading;
using System.Threading.Tasks;

public interface IMicrophonePermissionService
{
    bool IsAllowed { get; }
    event EventHandler<bool> AccessChanged;
    Task<bool> EnsureAccessAsync(CancellationToken cancellationToken);
}
