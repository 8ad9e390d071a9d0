/*
 * Contract for a settable input gain value and an event announcing its changes.
 */
namespace Ralsaro.Services;

using System;

public interface IInputGainService
{
    double Gain { get; set; }
    event EventHandler<double> GainChanged;
}
