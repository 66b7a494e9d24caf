// Stand-in for WASAPI capture (NAudio.Wasapi's WasapiCapture / WasapiLoopbackCapture), used off
// Windows: capturing a device delivers its WAV file's samples in real time, in the file's own
// format, then silence. A muted microphone delivers silence; a device whose file is removed stops.
// As a real device's clock drifts from the system's, the environment variable STANDIN_AUDIO_CLOCK
// may set the devices' rate (0.99 = 1 % slow).
using System.Diagnostics;
using System.Globalization;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IDisposable
    {
        private readonly MMDevice _device;
        private Thread? _thread;
        private volatile bool _stop;

        public WasapiCapture(MMDevice captureDevice)
        {
            _device = captureDevice;
            using var reader = new WaveFileReader(captureDevice.FilePath);
            var format = reader.WaveFormat;
            // An extensible file is handed on as WASAPI does, as a WaveFormatExtensible (32-bit = float).
            WaveFormat = format.Encoding == WaveFormatEncoding.Extensible
                ? new WaveFormatExtensible(format.SampleRate, format.BitsPerSample, format.Channels)
                : format;
        }

        public WaveFormat WaveFormat { get; }
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public void StartRecording()
        {
            _stop = false;
            _thread = new Thread(Run) { IsBackground = true, Name = "Standin capture " + _device.ID };
            _thread.Start();
        }

        public void StopRecording() => _stop = true;

        private void Run()
        {
            using var reader = new WaveFileReader(_device.FilePath);
            var clock = Stopwatch.StartNew();
            double rate = double.TryParse(Environment.GetEnvironmentVariable("STANDIN_AUDIO_CLOCK"),
                CultureInfo.InvariantCulture, out double r) ? r : 1;
            long sentFrames = 0;
            byte[] buffer = [];
            while (!_stop)
            {
                Thread.Sleep(10);
                // A device whose file left the folder was unplugged: the capture stops with an error.
                if (!File.Exists(_device.FilePath)) { RecordingStopped?.Invoke(this, new StoppedEventArgs(new IOException("Device removed"))); return; }
                long due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.SampleRate * rate) - sentFrames;
                if (due <= 0) continue;
                int bytes = (int)due * WaveFormat.BlockAlign;
                if (buffer.Length < bytes) buffer = new byte[bytes * 2];
                int read = reader.Read(buffer, 0, bytes);
                Array.Clear(buffer, read, bytes - read);
                if (_device.DataFlow == DataFlow.Capture && _device.AudioEndpointVolume.Mute)
                    Array.Clear(buffer, 0, bytes);
                sentFrames += due;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            _stop = true;
            if (_thread is { IsAlive: true } && _thread != Thread.CurrentThread) _thread.Join();
        }
    }
}

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture(NAudio.CoreAudioApi.MMDevice captureDevice)
        : NAudio.CoreAudioApi.WasapiCapture(captureDevice);
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}
