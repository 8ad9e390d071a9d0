using NAudio.CoreAudioApi;
using Ralsaro.Models;

namespace Ralsaro.Services;

/// <summary>
/// Lists the capture endpoints through Windows Core Audio. The V3T virtual microphone is a capture endpoint too,
/// but it carries the app's own output: it is never offered as a microphone, only found for the live route.
/// </summary>
public sealed class AudioDeviceService : IAudioDeviceService
{
    /// <summary>Part of the name the V3T driver gives its device interface (the adapter name of its endpoint).</summary>
    private const string VirtualMicrophoneMarker = "V3T";

    /// <summary>
    /// The active capture endpoints, without the virtual microphone and without a "default" entry (the view models
    /// add their own).
    /// </summary>
    public Task<IReadOnlyList<MicrophoneDevice>> GetMicrophonesAsync(CancellationToken cancellationToken)
        => Task.Run(() => (IReadOnlyList<MicrophoneDevice>)ListMicrophones(), cancellationToken);

    /// <summary>
    /// Windows' default capture endpoint. When that is the virtual microphone, which must not be captured (its
    /// audio is the app's own output), the result is <see cref="DefaultMicrophoneStatus.VirtualDefault"/> with the
    /// first other active microphone, or none when there is no other.
    /// </summary>
    public Task<DefaultMicrophoneResolution> GetDefaultMicrophoneAsync(CancellationToken cancellationToken)
        => Task.Run(
            () =>
            {
                using MMDeviceEnumerator enumerator = new();
                if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Capture, Role.Console, out MMDevice? device)
                    || device is null)
                {
                    return new DefaultMicrophoneResolution(DefaultMicrophoneStatus.None, null);
                }

                using (device)
                {
                    if (!IsVirtualMicrophone(device))
                    {
                        return new DefaultMicrophoneResolution(DefaultMicrophoneStatus.Resolved, ToMicrophone(device));
                    }
                }

                return new DefaultMicrophoneResolution(
                    DefaultMicrophoneStatus.VirtualDefault,
                    ListMicrophones().FirstOrDefault());
            },
            cancellationToken);

    /// <summary>The V3T driver's capture endpoint, or null when the driver is not installed.</summary>
    public MicrophoneDevice? FindVirtualMicrophone()
    {
        using MMDeviceEnumerator enumerator = new();
        using MMDeviceCollection endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        foreach (MMDevice device in endpoints)
        {
            using (device)
            {
                if (IsVirtualMicrophone(device))
                {
                    return ToMicrophone(device);
                }
            }
        }

        return null;
    }

    private static List<MicrophoneDevice> ListMicrophones()
    {
        List<MicrophoneDevice> microphones = [];
        using MMDeviceEnumerator enumerator = new();
        using MMDeviceCollection endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        foreach (MMDevice device in endpoints)
        {
            using (device)
            {
                if (!IsVirtualMicrophone(device))
                {
                    microphones.Add(ToMicrophone(device));
                }
            }
        }

        return microphones;
    }

    private static bool IsVirtualMicrophone(MMDevice device)
        => device.DeviceFriendlyName.Contains(VirtualMicrophoneMarker, StringComparison.OrdinalIgnoreCase)
            || device.FriendlyName.Contains(VirtualMicrophoneMarker, StringComparison.OrdinalIgnoreCase);

    private static MicrophoneDevice ToMicrophone(MMDevice device) => new(device.ID, device.FriendlyName);
}
