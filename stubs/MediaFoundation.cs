// Stand-in for Windows Media Foundation on these machines, which have none: the calls and interfaces
// the project uses, called members only. The real work goes to Debian's ffmpeg and ffprobe: the sink
// writer pipes RGB32 frames into libx264 and muxes the PCM as AAC when finalised; the source reader asks
// ffprobe for the streams and decodes frames to raw bgr0.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace CyraliaMedia {
    public interface IMFAttributes {
        int SetUINT32(Guid key, int v);
        int SetUINT64(Guid key, long v);
        int GetUINT64(Guid key, out long v);
        int SetGUID(Guid key, Guid v);
    }
    public interface IMFMediaType : IMFAttributes { }

    // Samples and buffers are real COM objects, so Marshal.ReleaseComObject works on them under Mono too.
    [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFSample {
        void AddBuffer(IMFMediaBuffer b);
        void ConvertToContiguousBuffer(out IMFMediaBuffer b);
        void SetSampleTime(long t);
        void GetSampleTime(out long t);
    }
    [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMFMediaBuffer {
        void Lock(out IntPtr p, out int max, out int len);
        void Unlock();
        void SetCurrentLength(int len);
    }

    public interface IMFSourceReader {
        int GetNativeMediaType(int stream, int index, out IMFMediaType t);
        int GetCurrentMediaType(int stream, out IMFMediaType t);
        int SetCurrentMediaType(int stream, IntPtr reserved, IMFMediaType t);
        int ReadSample(int stream, int control, out int actual, out int flags, out long time, out IMFSample s);
        int GetPresentationAttribute(int stream, Guid key, IntPtr propVariant);
    }
    public interface IMFSinkWriter {
        int AddStream(IMFMediaType t, out int index);
        int SetInputMediaType(int index, IMFMediaType t, IMFAttributes encoding);
        int BeginWriting();
        int WriteSample(int index, IMFSample s);
        int DoFinalize();
    }

    public static partial class MF {
        const int E_FAIL = unchecked((int)0x80004005), NOT_FOUND = unchecked((int)0xC00D36E6), BAD_STREAM = unchecked((int)0xC00D36B3);
        const int BAD_TYPE = unchecked((int)0xC00D36B4), BAD_FILE = unchecked((int)0xC00D36C4), NO_CODEC = unchecked((int)0xC00D5212);

        /// <summary>
        /// Always succeeds and does nothing. MFStartup starts the platform and fails on a version
        /// it does not support.
        /// </summary>
        public static int MFStartup(int version, int flags) { return 0; }
        public static int MFCreateAttributes(out IMFAttributes a, int size) { a = new Attrs(); return 0; }
        public static int MFCreateMediaType(out IMFMediaType t) { t = new Attrs(); return 0; }
        public static int MFCreateSample(out IMFSample s) { s = Com<IMFSample>(new Sample()); return 0; }
        public static int MFCreateMemoryBuffer(int max, out IMFMediaBuffer b) { b = Com<IMFMediaBuffer>(new Buffer(new byte[max])); return 0; }
        /// <summary>
        /// Always succeeds without touching url. Media Foundation's call creates the output file
        /// and picks a container from the extension, failing on one it does not know.
        /// </summary>
        public static int MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IMFAttributes a, out IMFSinkWriter w) { w = new SinkWriter(url); return 0; }

        public static int MFCreateSourceReaderFromURL(string url, IMFAttributes a, out IMFSourceReader r) {
            r = null;
            Process p = Run("ffprobe", "-show_entries stream=codec_type,width,height,r_frame_rate:format=duration -of default=nw=1 \"" + url + "\"", false, true);
            if (p == null) return NO_CODEC;
            var sr = new SourceReader { Path = url, Advanced = a != null && ((Attrs)a).Number(Guids.SR_ENABLE_ADVANCED_VIDEO_PROCESSING) != 0 };
            Attrs cur = null;
            foreach (string line in p.StandardOutput.ReadToEnd().Split('\n')) {
                string[] kv = line.Trim().Split('=');
                if (kv[0] == "codec_type" && kv[1] == "video" && sr.Video == null) cur = sr.Video = Media(Guids.MediaType_Video);
                else if (kv[0] == "codec_type") { cur = null; if (kv[1] == "audio" && sr.Audio == null) sr.Audio = Media(Guids.MediaType_Audio); }
                else if (kv[0] == "width" && cur != null) cur.Values[Guids.MT_FRAME_SIZE] = long.Parse(kv[1]) << 32;
                else if (kv[0] == "height" && cur != null) cur.Values[Guids.MT_FRAME_SIZE] = cur.Number(Guids.MT_FRAME_SIZE) | long.Parse(kv[1]);
                else if (kv[0] == "r_frame_rate" && cur != null) { string[] f = kv[1].Split('/'); cur.Values[Guids.MT_FRAME_RATE] = long.Parse(f[0]) << 32 | long.Parse(f[1]); }
                else if (kv[0] == "duration" && kv[1] != "N/A") sr.Duration = (long)(double.Parse(kv[1], System.Globalization.CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond);
            }
            p.WaitForExit();
            if (p.ExitCode != 0 || sr.Video == null && sr.Audio == null) return BAD_FILE;
            r = sr;
            return 0;
        }

        static Attrs Media(Guid major) { var t = new Attrs(); t.Values[Guids.MT_MAJOR_TYPE] = major; return t; }

        // Wraps a managed object as a COM object of interface T.
        static T Com<T>(object o) { return (T)Marshal.GetTypedObjectForIUnknown(Marshal.GetComInterfaceForObject(o, typeof(T)), typeof(ComObject)); }
        [ComImport, Guid("6b1f6c9e-1d5a-4e0b-9f7c-2a8e3d4b5c6f")] class ComObject { }

        // null when the tool is not on PATH.
        static Process Run(string tool, string args, bool input, bool output) {
            try { return Process.Start(new ProcessStartInfo(tool, "-v error " + args) { UseShellExecute = false, RedirectStandardInput = input, RedirectStandardOutput = output }); }
            catch (Win32Exception) { return null; }
        }

        sealed class Attrs : IMFMediaType {
            public readonly Dictionary<Guid, object> Values = new Dictionary<Guid, object>();
            public int SetUINT32(Guid key, int v) { Values[key] = v; return 0; }
            public int SetUINT64(Guid key, long v) { Values[key] = v; return 0; }
            /// <summary>
            /// A key that holds a 32-bit value gives the same not-found code as a missing key here.
            /// IMFAttributes instead reports MF_E_INVALIDTYPE for such a key.
            /// </summary>
            public int GetUINT64(Guid key, out long v) { object o; bool ok = Values.TryGetValue(key, out o) && o is long; v = ok ? (long)o : 0; return ok ? 0 : NOT_FOUND; }
            public int SetGUID(Guid key, Guid v) { Values[key] = v; return 0; }
            public long Number(Guid key) { object o; return Values.TryGetValue(key, out o) ? Convert.ToInt64(o) : 0; }
        }

        [ComVisible(true)]
        public sealed class Sample : IMFSample {
            IMFMediaBuffer _b; long _t;
            /// <summary>
            /// Replaces any earlier buffer, whereas IMFSample::AddBuffer appends to a list.
            /// ConvertToContiguousBuffer here just returns that one buffer.
            /// </summary>
            public void AddBuffer(IMFMediaBuffer b) { _b = b; }
            public void ConvertToContiguousBuffer(out IMFMediaBuffer b) { b = _b; }
            public void SetSampleTime(long t) { _t = t; }
            public void GetSampleTime(out long t) { t = _t; }
        }

        [ComVisible(true)]
        public sealed class Buffer : IMFMediaBuffer {
            readonly byte[] _data; int _len; GCHandle _pin;
            public Buffer(byte[] data) { _data = data; }
            public void Lock(out IntPtr p, out int max, out int len) { _pin = GCHandle.Alloc(_data, GCHandleType.Pinned); p = _pin.AddrOfPinnedObject(); max = _data.Length; len = _len; }
            public void Unlock() { _pin.Free(); }
            /// <summary>
            /// Accepts any length, whereas IMFMediaBuffer::SetCurrentLength fails when the length
            /// exceeds the maximum.
            /// </summary>
            public void SetCurrentLength(int len) { _len = len; }
        }

        sealed class SinkWriter : IMFSinkWriter {
            readonly string _path;
            readonly List<Attrs> _streams = new List<Attrs>();
            // Frames queue up for ffmpeg as they do for Windows' encoder, so WriteSample does not wait on it.
            readonly BlockingCollection<byte[]> _queue = new BlockingCollection<byte[]>(64);
            Process _enc; Thread _feed; Attrs _audio; FileStream _pcm; byte[] _last; long _frames, _num, _den;
            public SinkWriter(string path) { _path = path; }

            public int AddStream(IMFMediaType t, out int index) { index = _streams.Count; _streams.Add((Attrs)t); return 0; }
            /// <summary>
            /// Ignores the type and always succeeds. The real sink writer fails when it finds no
            /// conversion to the stream's output type.
            /// </summary>
            public int SetInputMediaType(int index, IMFMediaType t, IMFAttributes encoding) { return 0; }

            public int BeginWriting() {
                foreach (Attrs t in _streams) {
                    if (!Guids.MediaType_Video.Equals(t.Values[Guids.MT_MAJOR_TYPE])) { _audio = t; _pcm = File.Create(_path + ".pcm"); continue; }
                    long size = t.Number(Guids.MT_FRAME_SIZE), rate = t.Number(Guids.MT_FRAME_RATE);
                    _num = rate >> 32; _den = rate & 0xFFFFFFFF;
                    _enc = Run("ffmpeg", "-f rawvideo -pix_fmt bgr0 -s " + (size >> 32) + "x" + (size & 0xFFFFFFFF) + " -r " + _num + "/" + _den + " -i - -c:v libx264 -preset veryfast -pix_fmt yuv420p -b:v " +
                        t.Number(Guids.MT_AVG_BITRATE) + " -y \"" + _path + ".v.mp4\"", true, false);
                    if (_enc == null) return NO_CODEC;
                    _feed = new Thread(() => { foreach (byte[] f in _queue.GetConsumingEnumerable()) _enc.StandardInput.BaseStream.Write(f, 0, f.Length); }) { IsBackground = true };
                    _feed.Start();
                }
                return 0;
            }

            public int WriteSample(int index, IMFSample s) {
                IMFMediaBuffer b; IntPtr p; int max, len;
                s.ConvertToContiguousBuffer(out b);
                b.Lock(out p, out max, out len);
                var data = new byte[len];
                Marshal.Copy(p, data, 0, len);
                b.Unlock();
                if (!Guids.MediaType_Video.Equals(_streams[index].Values[Guids.MT_MAJOR_TYPE])) { _pcm.Write(data, 0, data.Length); return 0; }
                long t; s.GetSampleTime(out t);
                // Frame slots that passed with no sample repeat the last frame.
                for (long n = (t * _num / _den + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond; _last != null && _frames < n; _frames++) _queue.Add(_last);
                _queue.Add(data); _frames++;
                _last = data;
                return 0;
            }

            public int DoFinalize() {
                _queue.CompleteAdding(); _feed.Join();
                _enc.StandardInput.Close(); _enc.WaitForExit();
                if (_enc.ExitCode != 0) return E_FAIL;
                string args = "-i \"" + _path + ".v.mp4\"";
                if (_pcm != null) {
                    _pcm.Close();
                    args += " -f s16le -ar " + _audio.Number(Guids.MT_AUDIO_SAMPLES_PER_SECOND) + " -ac " + _audio.Number(Guids.MT_AUDIO_NUM_CHANNELS) + " -i \"" + _path + ".pcm\" -c:a aac -b:a " + _audio.Number(Guids.MT_AUDIO_AVG_BYTES_PER_SECOND) * 8;
                }
                Process mux = Run("ffmpeg", args + " -c:v copy -y \"" + _path + "\"", false, false);
                mux.WaitForExit();
                File.Delete(_path + ".v.mp4"); File.Delete(_path + ".pcm");
                return mux.ExitCode == 0 ? 0 : E_FAIL;
            }
        }

        sealed class SourceReader : IMFSourceReader {
            public string Path; public bool Advanced; public Attrs Video, Audio; public long Duration;
            Attrs _current; Process _dec; long _n;

            /// <summary>
            /// index is ignored here, whereas the real reader returns MF_E_NO_MORE_TYPES past the
            /// last native type.
            /// </summary>
            public int GetNativeMediaType(int stream, int index, out IMFMediaType t) {
                t = stream == unchecked((int)0xFFFFFFFC) ? Video : stream == unchecked((int)0xFFFFFFFD) ? Audio : null;
                return t == null ? BAD_STREAM : 0;
            }
            public int GetCurrentMediaType(int stream, out IMFMediaType t) { t = _current ?? Video; return 0; }

            // As on Windows, converting to RGB32 needs advanced video processing.
            public int SetCurrentMediaType(int stream, IntPtr reserved, IMFMediaType t) {
                if (!Advanced) return BAD_TYPE;
                _current = (Attrs)t; _current.Values[Guids.MT_FRAME_SIZE] = Video.Number(Guids.MT_FRAME_SIZE);
                return 0;
            }

            public int ReadSample(int stream, int control, out int actual, out int flags, out long time, out IMFSample s) {
                actual = 0; flags = 0; time = 0; s = null;
                if (_dec == null) _dec = Run("ffmpeg", "-i \"" + Path + "\" -v quiet -f rawvideo -pix_fmt bgr0 -", false, true);
                long size = Video.Number(Guids.MT_FRAME_SIZE), rate = Video.Number(Guids.MT_FRAME_RATE);
                var data = new byte[(size >> 32) * (size & 0xFFFFFFFF) * 4];
                int got = 0, k;
                while (got < data.Length && (k = _dec.StandardOutput.BaseStream.Read(data, got, data.Length - got)) > 0) got += k;
                if (got < data.Length) { flags = 0x2; return 0; } // end of stream
                time = _n++ * TimeSpan.TicksPerSecond * (rate & 0xFFFFFFFF) / (rate >> 32);
                var b = new Buffer(data); b.SetCurrentLength(data.Length);
                var sm = new Sample(); sm.AddBuffer(b); sm.SetSampleTime(time);
                s = Com<IMFSample>(sm);
                return 0;
            }

            /// <summary>
            /// stream and key are ignored, so every request gets the duration as VT_UI8. The real
            /// reader answers according to the key.
            /// </summary>
            public int GetPresentationAttribute(int stream, Guid key, IntPtr propVariant) {
                Marshal.WriteInt16(propVariant, 0, 21); // VT_UI8
                Marshal.WriteInt64(propVariant, 8, Duration);
                return 0;
            }
        }
    }
}
