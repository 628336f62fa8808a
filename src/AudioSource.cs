/*
 * Opens either the default playback endpoint in loopback mode or the default microphone through
 * Core Audio in shared mode. It asks for 48 kHz 16-bit stereo PCM, lets Windows convert from the
 * device's own format, and starts the stream. Read then drains every packet waiting since the
 * previous call into one interleaved array. Open must succeed before Read or Stop are used.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BrineTra {
    /// <summary>Core Audio로 기본 출력 장치의 소리(루프백) 또는 기본 마이크를 48 kHz·2채널·16비트로 받는다.</summary>
    public sealed class AudioSource {
        /// <summary>
        /// Read does not apply Gain; the mixer multiplies each sample by it.
        /// </summary>
        public float Gain = 1;
        IAudioClient _client;
        IAudioCaptureClient _capture;

        public static AudioSource Open(bool system, out string why) {
            why = null;
            try {
                IMMDevice dev; object o;
                Marshal.ThrowExceptionForHR(((IMMDeviceEnumerator)new MMDeviceEnumerator()).GetDefaultAudioEndpoint(system ? 0 : 1, 0, out dev)); // eRender / eCapture, eConsole
                Guid iid = typeof(IAudioClient).GUID;
                Marshal.ThrowExceptionForHR(dev.Activate(ref iid, 23, IntPtr.Zero, out o)); // CLSCTX_ALL
                var s = new AudioSource { _client = (IAudioClient)o };
                IntPtr f = Marshal.AllocHGlobal(18); // WAVEFORMATEX: PCM, 2 ch, 48 kHz, 16-bit
                // The average of 192000 bytes per second is 48000 frames times a block of 4 bytes
                // (2 channels × 2 bytes).
                Marshal.WriteInt16(f, 0, 1); Marshal.WriteInt16(f, 2, 2); Marshal.WriteInt32(f, 4, 48000); Marshal.WriteInt32(f, 8, 192000);
                // The value at offset 16 is cbSize 0, so no extra format bytes follow the 18-byte
                // header.
                Marshal.WriteInt16(f, 12, 4); Marshal.WriteInt16(f, 14, 16); Marshal.WriteInt16(f, 16, 0);
                // AUTOCONVERTPCM | SRC_DEFAULT_QUALITY lets Windows convert from the device's own format; LOOPBACK records what plays.
                int flags = unchecked((int)0x88000000) | (system ? 0x20000 : 0);
                // A buffer duration of TicksPerSecond (10,000,000 units of 100 ns) asks for a
                // one-second buffer. The format block is freed once Initialize returns, whether it
                // succeeded or not.
                try { Marshal.ThrowExceptionForHR(s._client.Initialize(0, flags, TimeSpan.TicksPerSecond, 0, f, IntPtr.Zero)); } finally { Marshal.FreeHGlobal(f); }
                iid = typeof(IAudioCaptureClient).GUID;
                Marshal.ThrowExceptionForHR(s._client.GetService(ref iid, out o));
                s._capture = (IAudioCaptureClient)o;
                Marshal.ThrowExceptionForHR(s._client.Start());
                return s;
            } catch (Exception) {
                // Any failure in the chain gives null and a message naming the kind of source,
                // whatever the actual cause was.
                why = system ? "컴퓨터 소리 장치를 찾지 못했어요" : "마이크를 찾지 못했어요";
                return null;
            }
        }

        // 지난번 뒤로 들어온 소리(좌우가 번갈아 든 16비트 값).
        public short[] Read() {
            var got = new List<short>();
            int n;
            // The loop ends at the first failing call or empty packet, so sound arriving later
            // waits for the next Read.
            while (_capture.GetNextPacketSize(out n) == 0 && n > 0) {
                IntPtr p; int frames, flags; long pos, qpc;
                _capture.GetBuffer(out p, out frames, out flags, out pos, out qpc);
                var s = new short[frames * 2];
                // Packets flagged silent keep the zeros of the new array.
                if ((flags & 2) == 0) Marshal.Copy(p, s, 0, s.Length); // 2 = silent
                got.AddRange(s);
                _capture.ReleaseBuffer(frames);
            }
            return got.ToArray();
        }

        public void Stop() { _client.Stop(); }
    }
}
