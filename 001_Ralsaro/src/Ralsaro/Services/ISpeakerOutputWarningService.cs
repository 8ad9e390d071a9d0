/*
 * Contract holding one settable flag for whether the speaker output warning is suppressed.
 */
namespace Ralsaro.Services;

public interface ISpeakerOutputWarningService
{
    bool IsWarningSuppressed { get; set; }
}
