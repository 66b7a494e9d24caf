// Stand-in for Windows Core Audio (the part of NAudio.Wasapi that EvvaZa calls), used off Windows.
// Its devices are the WAV files in the folder named by STANDIN_AUDIO_DEVICES: render*.wav are output
// endpoints, capture*.wav microphones, the first of each in name order is the default and the file
// name is the id. Without the variable there are no devices. Mute is kept per endpoint in memory.
// A registered notification client hears of files added to or removed from the folder, and of a
// new first file of a direction (its new default), as the folder is looked at every PollMs.
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

[Flags]
public enum DeviceState { Active = 1 }

public enum Role { Console, Multimedia, Communications }

public struct PropertyKey { }

public class MMDeviceEnumerator : IDisposable
{
    private const int ElementNotFound = unchecked((int)0x80070490);
    private const int PollMs = 100;
    private volatile bool _watching;

    private static IEnumerable<MMDevice> All(DataFlow flow)
    {
        string? folder = Environment.GetEnvironmentVariable("STANDIN_AUDIO_DEVICES");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return [];
        var files = new List<MMDevice>();
        foreach (var (f, prefix) in new[] { (DataFlow.Render, "render"), (DataFlow.Capture, "capture") })
            if (flow == f || flow == DataFlow.All)
                files.AddRange(Directory.GetFiles(folder, prefix + "*.wav")
                    .Order(StringComparer.Ordinal).Select(p => new MMDevice(p, f)));
        return files;
    }

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        => new(dwStateMask.HasFlag(DeviceState.Active) ? All(dataFlow).ToList() : []);

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        => All(dataFlow).FirstOrDefault() ?? throw new COMException("No default endpoint", ElementNotFound);

    public MMDevice GetDevice(string id)
        => All(DataFlow.All).FirstOrDefault(d => d.ID == id) ?? throw new COMException("Element not found", ElementNotFound);

    public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        _watching = true;
        new Thread(() =>
        {
            var flows = new[] { DataFlow.Render, DataFlow.Capture };
            List<string>[] Ids() => flows.Select(f => All(f).Select(d => d.ID).ToList()).ToArray();
            var known = Ids();
            while (true)
            {
                Thread.Sleep(PollMs);
                if (!_watching) return;
                var now = Ids();
                for (int i = 0; i < flows.Length; i++)
                {
                    foreach (string id in now[i].Except(known[i])) client.OnDeviceAdded(id);
                    foreach (string id in known[i].Except(now[i])) client.OnDeviceRemoved(id);
                    if (now[i].FirstOrDefault() != known[i].FirstOrDefault())
                        client.OnDefaultDeviceChanged(flows[i], Role.Multimedia, now[i].FirstOrDefault() ?? "");
                }
                known = now;
            }
        }) { IsBackground = true, Name = "Standin device notifications" }.Start();
        return 0;
    }

    public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        _watching = false;
        return 0;
    }

    public void Dispose() { }
}

public class MMDeviceCollection(List<MMDevice> devices) : IEnumerable<MMDevice>
{
    public IEnumerator<MMDevice> GetEnumerator() => devices.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MMDevice : IDisposable
{
    internal MMDevice(string path, DataFlow flow)
    {
        FilePath = path;
        DataFlow = flow;
        AudioEndpointVolume = new AudioEndpointVolume(ID);
    }

    internal string FilePath { get; }
    public string ID => Path.GetFileName(FilePath);
    public string FriendlyName => Path.GetFileNameWithoutExtension(FilePath);
    public DataFlow DataFlow { get; }
    public AudioEndpointVolume AudioEndpointVolume { get; }
    public void Dispose() { }
}

public class AudioEndpointVolume
{
    private static readonly ConcurrentDictionary<string, bool> Muted = new();
    private readonly string _id;

    internal AudioEndpointVolume(string id) => _id = id;

    public bool Mute
    {
        get => Muted.GetValueOrDefault(_id);
        set => Muted[_id] = value;
    }
}
