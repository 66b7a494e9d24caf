/*
 * Each call opens its own enumerator and device through Mta.Run and disposes both before
 * returning, so no endpoint stays open between calls.
 */
using NAudio.CoreAudioApi;

namespace EvvaZa.Core.Windows;

/// <summary>The mute flag of an audio endpoint, by device id.</summary>
public static class EndpointMute
{
    public static bool Get(string id) => Mta.Run(() =>
    {
        using var enumerator = new MMDeviceEnumerator();
        // An id with no matching endpoint makes GetDevice throw, and Mta.Run hands that exception
        // to the caller.
        using var device = enumerator.GetDevice(id);
        return device.AudioEndpointVolume.Mute;
    });

    public static void Set(string id, bool muted) => Mta.Run(() =>
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(id);
        device.AudioEndpointVolume.Mute = muted;
    });
}
