using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace EvvaZa.Core.Audio;

/// <summary>
/// Endpoint notifications: the default device of a direction changed, or a device was added,
/// removed or changed state. Handlers run on Windows' notification thread.
/// </summary>
public sealed class DeviceWatcher : IMMNotificationClient, IDisposable
{
    private readonly MMDeviceEnumerator _enumerator = new();

    public DeviceWatcher() => _enumerator.RegisterEndpointNotificationCallback(this);

    public event Action<DataFlow>? DefaultChanged;
    /// <summary>The id of the device that was added, removed or changed state.</summary>
    public event Action<string>? DevicesChanged;

    // Windows reports a change once per role; the multimedia role is the default device.
    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        if (role == Role.Multimedia) DefaultChanged?.Invoke(flow);
    }

    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) => DevicesChanged?.Invoke(pwstrDeviceId);
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) => DevicesChanged?.Invoke(deviceId);
    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) => DevicesChanged?.Invoke(deviceId);
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    public void Dispose()
    {
        _enumerator.UnregisterEndpointNotificationCallback(this);
        _enumerator.Dispose();
    }
}
