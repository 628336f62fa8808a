// Stand-in for Windows Core Audio on these machines, which have no sound device: an endpoint exists when
// its environment variable names a 48 kHz 16-bit stereo WAV file (SYSTEM_SOUND_WAV for the output that
// loopback records, MIC_SOUND_WAV for the microphone), and it plays that file's samples in a loop at the
// clock's pace. Without it there is no such device (E_NOTFOUND). Called members only.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrineTra {
    public interface IMMDeviceEnumerator { int GetDefaultAudioEndpoint(int dataFlow, int role, out IMMDevice device); }
    public interface IMMDevice { int Activate(ref Guid iid, int context, IntPtr parameters, out object iface); }
    [Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    public interface IAudioClient {
        int Initialize(int shareMode, int flags, long bufferDuration, long periodicity, IntPtr format, IntPtr session);
        int GetService(ref Guid iid, out object service);
        int Start();
        int Stop();
    }
    [Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
    public interface IAudioCaptureClient {
        int GetBuffer(out IntPtr data, out int frames, out int flags, out long devicePosition, out long qpcPosition);
        int ReleaseBuffer(int frames);
        int GetNextPacketSize(out int frames);
    }

    public sealed class MMDeviceEnumerator : IMMDeviceEnumerator {
        public int GetDefaultAudioEndpoint(int dataFlow, int role, out IMMDevice device) {
            string wav = Environment.GetEnvironmentVariable(dataFlow == 0 ? "SYSTEM_SOUND_WAV" : "MIC_SOUND_WAV");
            device = string.IsNullOrEmpty(wav) ? null : new WavEndpoint(wav);
            return device == null ? unchecked((int)0x80070490) : 0;
        }
    }

    // One object is the device, its client and its capture client.
    sealed class WavEndpoint : IMMDevice, IAudioClient, IAudioCaptureClient {
        const int Packet = 480; // 10 ms
        readonly byte[] _data;
        readonly Stopwatch _clock = new Stopwatch();
        readonly IntPtr _buf = Marshal.AllocHGlobal(Packet * 4);
        long _given;

        public WavEndpoint(string path) {
            byte[] b = File.ReadAllBytes(path);
            int i = 12; // the chunks after "RIFF", size, "WAVE"
            while (Encoding.ASCII.GetString(b, i, 4) != "data") i += 8 + BitConverter.ToInt32(b, i + 4);
            _data = new byte[BitConverter.ToInt32(b, i + 4)];
            Array.Copy(b, i + 8, _data, 0, _data.Length);
        }

        public int Activate(ref Guid iid, int context, IntPtr parameters, out object iface) { iface = this; return 0; }
        public int Initialize(int shareMode, int flags, long bufferDuration, long periodicity, IntPtr format, IntPtr session) { return 0; }
        public int GetService(ref Guid iid, out object service) { service = this; return 0; }
        public int Start() { _clock.Start(); return 0; }
        public int Stop() { _clock.Stop(); return 0; }

        public int GetNextPacketSize(out int frames) { frames = (int)Math.Min(Packet, _clock.Elapsed.Ticks * 48 / TimeSpan.TicksPerMillisecond - _given); return 0; }

        public int GetBuffer(out IntPtr data, out int frames, out int flags, out long devicePosition, out long qpcPosition) {
            GetNextPacketSize(out frames);
            var chunk = new byte[frames * 4];
            for (int i = 0; i < chunk.Length; i++) chunk[i] = _data[(_given * 4 + i) % _data.Length];
            Marshal.Copy(chunk, 0, _buf, chunk.Length);
            data = _buf; flags = 0; devicePosition = _given; qpcPosition = 0;
            return 0;
        }

        public int ReleaseBuffer(int frames) { _given += frames; return 0; }
    }
}
