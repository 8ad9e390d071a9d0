/*
 * Contract for turning off execution throttling for the process; the call returns a bool.
 */
namespace Ralsaro.Services;

public interface IProcessPowerService
{
    bool DisableExecutionThrottling();
}
