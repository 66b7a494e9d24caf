/*
 * Exercises the mute controller against a temporary folder whose WAV files the audio layer treats
 * as devices, capture-* as microphones and render-* as outputs. The constructor builds that folder
 * and the starting mute flags for each test, and Dispose deletes the folder along with the state
 * file inside it.
 */
using System.Text.Json;
using EvvaZa.Core.Windows;
using NAudio.Wave;
using static EvvaZa.Core.Tests.TestAudio;

namespace EvvaZa.Core.Tests;

public sealed class MuteControllerTests : IDisposable
{
    private readonly string _devices = NewFolder();
    private readonly string _state;

    public MuteControllerTests()
    {
        // The state subfolder doesn't exist at first; only the crash test makes it by hand.
        _state = Path.Combine(_devices, "state", "mute-state.json");
        foreach (var name in new[] { "capture-a.wav", "capture-b.wav", "render-x.wav" })
            WriteTone(Path.Combine(_devices, name), new WaveFormat(48000, 16, 1), 0.1, 440);
        // Set before any controller is built, so its device list comes from this folder.
        Environment.SetEnvironmentVariable("STANDIN_AUDIO_DEVICES", _devices);
        EndpointMute.Set("capture-a.wav", false);
        // capture-b starts muted, so a restore has to leave it muted rather than clear it.
        EndpointMute.Set("capture-b.wav", true);
        EndpointMute.Set("render-x.wav", false);
    }

    [Fact]
    public void MuteAll_mutes_every_microphone_and_UnmuteAll_restores_the_old_flags()
    {
        using var mute = new MuteController(_state);
        mute.MuteAll();

        Assert.True(EndpointMute.Get("capture-a.wav") && EndpointMute.Get("capture-b.wav"));
        Assert.False(EndpointMute.Get("render-x.wav"));
        var saved = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(_state))!;
        // Only microphones are saved, each with the flag it had before MuteAll.
        Assert.Equal(new Dictionary<string, bool> { ["capture-a.wav"] = false, ["capture-b.wav"] = true }, saved);

        mute.UnmuteAll();
        Assert.False(EndpointMute.Get("capture-a.wav"));
        Assert.True(EndpointMute.Get("capture-b.wav"));
        Assert.False(File.Exists(_state));
    }

    [Fact]
    public void A_microphone_added_while_muted_is_muted_and_restored_on_unmute()
    {
        using var mute = new MuteController(_state);
        mute.MuteAll();
        string added = Path.Combine(_devices, "capture-c.wav");
        // Written under a temporary name and then moved in, so the device appears as a complete
        // file in one step.
        WriteTone(added + ".tmp", new WaveFormat(48000, 16, 1), 0.1, 440);
        File.Move(added + ".tmp", added);

        // Nothing calls the controller here; it must spot the new microphone itself within 5 s.
        Assert.True(SpinWait.SpinUntil(() => EndpointMute.Get("capture-c.wav"), 5000));
        mute.UnmuteAll();
        Assert.False(EndpointMute.Get("capture-c.wav"));
    }

    [Fact]
    public void A_state_file_left_by_a_crash_is_restored_and_a_missing_device_stays_pending()
    {
        EndpointMute.Set("capture-b.wav", true);
        Directory.CreateDirectory(Path.GetDirectoryName(_state)!);
        File.WriteAllText(_state, """{"capture-b.wav":false,"capture-gone.wav":true}""");

        using var mute = new MuteController(_state);

        // Only capture-b exists to be restored, so the count is 1, and capture-gone stays in the
        // rewritten file for later.
        Assert.Equal(1, mute.RecoveredAfterCrash);
        Assert.False(EndpointMute.Get("capture-b.wav"));
        Assert.Equal("""{"capture-gone.wav":true}""", File.ReadAllText(_state));
    }

    public void Dispose() => Directory.Delete(_devices, true);
}
