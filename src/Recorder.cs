/*
 * Records a screen rectangle through a Media Foundation sink writer on one background thread. Run
 * sets up an H.264 stream fed with RGB32 and, when any audio source is set, an AAC stream fed with
 * 48 kHz stereo PCM. Loop then captures, scales and writes frames on a Stopwatch schedule, while
 * Sound mixes audio up to the same clock. The caller sets the fields before Start, and another
 * thread flips Stop and Paused. Finished fires on the recording thread after the file is finalised
 * or the failure is stored in Error, and both audio sources are stopped either way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CyraliaMedia;

namespace BrineTra {
    /// <summary>
    /// 한 스레드에서 Area를 Fps마다 찍어 OutW×OutH로 줄여 H.264로, 컴퓨터 소리·마이크는 섞어서 AAC로 Path에 쓴다.
    /// 일시정지 동안은 시계가 멈추고 그사이 들어온 소리는 버린다.
    /// </summary>
    public sealed class Recorder {
        public Rectangle Area;
        /// <summary>
        /// OutW and OutH give the encoded size; Area is scaled to it.
        /// </summary>
        public int OutW, OutH, Fps = 30;
        /// <summary>
        /// Bits per pixel per frame, used to derive the average bitrate. For example, 0.07 × 1280 ×
        /// 720 × 30 gives 1,935,360 bit/s.
        /// </summary>
        public double Bpp = 0.07;
        public bool Cursor = true;
        public string Path;
        public AudioSource Sys, Mic;
        /// <summary>
        /// These are volatile so the recording thread sees changes made by the UI thread.
        /// </summary>
        public volatile bool Stop, Paused;
        /// <summary>
        /// Frames counts frames written; Dropped counts frame slots skipped because capture fell
        /// behind.
        /// </summary>
        public long Frames, Dropped;
        public Exception Error;
        public event Action Finished;
        /// <summary>
        /// Excludes paused time, because the clock stops during a pause.
        /// </summary>
        public TimeSpan Elapsed { get { return _clock.Elapsed; } }

        const int Rate = 48000;
        readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// Samples already read from a source but not yet mixed. They carry over to the next Sound
        /// call so each source stays aligned with the clock.
        /// </summary>
        readonly List<short> _sysLeft = new List<short>(), _micLeft = new List<short>();
        Thread _thread;
        IMFSinkWriter _writer;
        /// <summary>
        /// The number of stereo frames written so far; their end time is _soundFrames / 48000
        /// seconds.
        /// </summary>
        long _soundFrames;

        public void Start() { _thread = new Thread(Run) { IsBackground = true }; _thread.Start(); }
        /// <summary>
        /// Blocks until Run ends. Start must have been called first.
        /// </summary>
        public void Wait() { _thread.Join(); }

        void Run() {
            try {
                MF.Startup();
                MF.Check(MF.MFCreateSinkWriterFromURL(Path, IntPtr.Zero, null, out _writer), "저장 파일");
                Action<IMFMediaType> video = t => {
                    // Width goes in the high 32 bits and height in the low 32, so 1920×1080
                    // becomes 1920<<32 | 1080.
                    MF.U64(t, Guids.MT_FRAME_SIZE, (long)OutW << 32 | (uint)OutH);
                    MF.U64(t, Guids.MT_FRAME_RATE, (long)Fps << 32 | 1);
                    MF.U64(t, Guids.MT_PIXEL_ASPECT_RATIO, 1L << 32 | 1);
                    MF.U32(t, Guids.MT_INTERLACE_MODE, 2); // progressive
                };
                IMFMediaType v = MF.Type(Guids.MediaType_Video, Guids.Video_H264), vin = MF.Type(Guids.MediaType_Video, Guids.Video_RGB32);
                video(v); video(vin);
                MF.U32(v, Guids.MT_AVG_BITRATE, (int)(Bpp * OutW * OutH * Fps));
                MF.U32(vin, Guids.MT_DEFAULT_STRIDE, OutW * 4); // top-down
                // audioStream stays -1 when there is no audio source, and Loop checks for that
                // before calling Sound.
                int videoStream, audioStream = -1;
                MF.Check(_writer.AddStream(v, out videoStream), "H.264");
                MF.Check(_writer.SetInputMediaType(videoStream, vin, null), "RGB32");
                if (Sys != null || Mic != null) {
                    IMFMediaType a = MF.Type(Guids.MediaType_Audio, Guids.Audio_AAC), pcm = MF.Type(Guids.MediaType_Audio, Guids.Audio_PCM);
                    foreach (IMFMediaType t in new[] { a, pcm }) {
                        MF.U32(t, Guids.MT_AUDIO_NUM_CHANNELS, 2); MF.U32(t, Guids.MT_AUDIO_SAMPLES_PER_SECOND, Rate); MF.U32(t, Guids.MT_AUDIO_BITS_PER_SAMPLE, 16);
                    }
                    // 24000 bytes per second is 192 kbit/s of AAC, while the PCM input runs at
                    // 48000 × 4 = 192000 bytes per second.
                    MF.U32(a, Guids.MT_AUDIO_AVG_BYTES_PER_SECOND, 24000);
                    MF.U32(pcm, Guids.MT_AUDIO_BLOCK_ALIGNMENT, 4); MF.U32(pcm, Guids.MT_AUDIO_AVG_BYTES_PER_SECOND, Rate * 4);
                    MF.Check(_writer.AddStream(a, out audioStream), "AAC");
                    MF.Check(_writer.SetInputMediaType(audioStream, pcm, null), "PCM");
                }
                MF.Check(_writer.BeginWriting(), "쓰기 시작");
                Loop(videoStream, audioStream);
                // Runs only if Loop returned normally. An exception skips it and leaves Error set.
                MF.Check(_writer.DoFinalize(), "마무리");
            } catch (Exception e) { Error = e; }
            finally { Sys?.Stop(); Mic?.Stop(); }
            // Raised after the finally block, so subscribers hear of failures too; they run on
            // this thread, not the UI thread.
            Finished?.Invoke();
        }

        void Loop(int videoStream, int audioStream) {
            // One capture bitmap and one Graphics object are reused for every frame.
            using (var shot = new Bitmap(Area.Width, Area.Height, PixelFormat.Format32bppRgb))
            using (var g = Graphics.FromImage(shot)) {
                long frame = 0;
                _clock.Start();
                while (!Stop) {
                    // While paused, the clock is halted and both sources are still drained. This
                    // discards the sound captured meanwhile instead of letting it pile up for the
                    // next Sound call.
                    if (Paused) { _clock.Stop(); Sys?.Read(); Mic?.Read(); Thread.Sleep(10); continue; }
                    // Starting a Stopwatch that is already running has no effect, so this matters
                    // only right after a pause.
                    _clock.Start();
                    // at is the time frame is due. For example, frame 45 at 30 fps is due at 1.5
                    // s, which is 15,000,000 ticks.
                    long now = _clock.Elapsed.Ticks, at = frame * TimeSpan.TicksPerSecond / Fps;
                    // Sleeps at most 10 ms so Stop and Paused are checked often; the +1 rounds the
                    // wait up past at.
                    if (at > now) { Thread.Sleep((int)Math.Min(10, (at - now) / TimeSpan.TicksPerMillisecond + 1)); continue; }
                    // Frame times that passed while the last frame was being written are skipped.
                    long due = now * Fps / TimeSpan.TicksPerSecond;
                    // For example, at 30 fps with frame 45 next and the clock at 1.6 s, due is 48.
                    // Three slots are counted as dropped and frame 48 is captured.
                    if (due > frame) { Dropped += due - frame; frame = due; }
                    g.CopyFromScreen(Area.Location, Point.Empty, Area.Size);
                    if (Cursor) {
                        var c = Cursors.Default; Point p = System.Windows.Forms.Cursor.Position;
                        // The standard arrow is drawn at the pointer position minus Area's origin
                        // and the hotspot, so its tip lands on the pointer. The pointer's current
                        // shape is not used.
                        c.Draw(g, new Rectangle(new Point(p.X - Area.X - c.HotSpot.X, p.Y - Area.Y - c.HotSpot.Y), SystemInformation.CursorSize));
                    }
                    // The sample time comes from the frame index, not the clock, so timestamps
                    // stay on the exact frame grid.
                    Write(videoStream, frame * TimeSpan.TicksPerSecond / Fps, OutW * OutH * 4, ptr => {
                        // Wraps the locked buffer memory as a bitmap, so DrawImage scales the shot
                        // straight into the sample.
                        using (var b = new Bitmap(OutW, OutH, OutW * 4, PixelFormat.Format32bppRgb, ptr))
                        using (var bg = Graphics.FromImage(b)) bg.DrawImage(shot, 0, 0, OutW, OutH);
                    });
                    Frames++; frame++;
                    // Writes audio up to the same clock reading after each frame, so sound keeps
                    // pace with video.
                    if (audioStream >= 0) Sound(audioStream, now);
                }
                _clock.Stop();
                // A last call after the loop writes audio up to the final clock reading, covering
                // the time after the last frame.
                if (audioStream >= 0) Sound(audioStream, _clock.Elapsed.Ticks);
            }
        }

        // The sound due by the clock, from each source (zero where it has none yet), mixed with its Gain.
        void Sound(int audioStream, long now) {
            // n is how many frames the clock calls for beyond those already written. At 1.5 s,
            // 72000 are due; if 70400 were written, n is 1600, about 33 ms.
            int n = (int)(now * Rate / TimeSpan.TicksPerSecond - _soundFrames);
            if (n <= 0) return;
            // The mix is summed in int so two loud sources can exceed 16 bits before clamping.
            var mix = new int[n * 2];
            Take(Sys, _sysLeft, mix); Take(Mic, _micLeft, mix);
            var pcm = new short[mix.Length];
            // Clamps to the 16-bit range, so 20000 + 20000 = 40000 becomes 32767.
            for (int i = 0; i < mix.Length; i++) pcm[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, mix[i]));
            // The sample time is the start of this block, _soundFrames / 48000 seconds in ticks.
            // Each short takes two bytes.
            Write(audioStream, _soundFrames * TimeSpan.TicksPerSecond / Rate, pcm.Length * 2, ptr => Marshal.Copy(pcm, 0, ptr, pcm.Length));
            _soundFrames += n;
        }

        static void Take(AudioSource src, List<short> left, int[] mix) {
            if (src == null) return;
            // Everything newly read joins the backlog first. Only as many samples as the mix needs
            // are used and the rest wait; if the backlog is short, the tail of the mix gets
            // nothing from this source.
            left.AddRange(src.Read());
            int n = Math.Min(mix.Length, left.Count);
            // The sample is scaled by Gain and truncated toward zero, so 1000 at gain 0.5 gives
            // 500.
            for (int i = 0; i < n; i++) mix[i] += (int)(left[i] * src.Gain);
            left.RemoveRange(0, n);
        }

        void Write(int stream, long time, int len, Action<IntPtr> fill) {
            IMFMediaBuffer b; IMFSample s; IntPtr p; int max, cur;
            // A new buffer and sample are made for every write. fill writes into the locked
            // memory, and the length set after unlocking tells the writer how many bytes count.
            MF.Check(MF.MFCreateMemoryBuffer(len, out b), "버퍼");
            b.Lock(out p, out max, out cur);
            fill(p);
            b.Unlock(); b.SetCurrentLength(len);
            MF.Check(MF.MFCreateSample(out s), "샘플");
            s.AddBuffer(b); s.SetSampleTime(time);
            // Both COM objects are released even when WriteSample fails; the exception then
            // reaches the catch in Run.
            try { MF.Check(_writer.WriteSample(stream, s), "쓰기"); }
            finally { Marshal.ReleaseComObject(s); Marshal.ReleaseComObject(b); }
        }
    }
}
