/*
 * Install state of one voice model, with download percent defaulting to 0 and error to null.
 */
namespace Ralsaro.Models;

public sealed record VoiceModelStatus(string ModelId,
                                      VoiceModelState State,
                                      double Percent = 0.0,
                                      string Error = null);
