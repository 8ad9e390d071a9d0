/*
 * Outcomes of opening the virtual microphone: opened, section unavailable, or format mismatch.
 */
namespace Ralsaro.Services;

public enum VirtualMicOpenStatus
{
    Opened,
    SectionUnavailable,
    FormatMismatch
}
