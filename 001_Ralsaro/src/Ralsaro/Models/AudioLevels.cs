/*
 * Carries one reading of input and output levels, plus an optional source pitch that defaults to
 * null.
 */
namespace Ralsaro.Models;

public sealed record AudioLevels(
    double InputLevel,
    double OutputLevel,
    double? SourcePitchHz = null);
