/*
 * Records the screen from the command line for self-checks, or starts the recorder window. With
 * --test it records for a set time with a one-second pause in the middle, writes a log next to the
 * output file, and saves one frame of the result as a PNG. With --guitest or --shot it opens the
 * window and drives it on its Shown event. Otherwise it just runs the window.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using CyraliaMedia;

namespace BrineTra {
    static class Program {
        // MP4에서 2초쯤의 화면 한 장을 PNG로 저장한다(기능 점검용).
        static string SaveFrame(string mp4, string png) {
            // Opens the MP4 through a Media Foundation source reader with RGB32 output, so each
            // sample is a plain 4-byte-per-pixel image.
            IMFAttributes a;
            MF.MFCreateAttributes(out a, 1);
            MF.U32(a, Guids.SR_ENABLE_ADVANCED_VIDEO_PROCESSING, 1);
            IMFSourceReader r;
            MF.Check(MF.MFCreateSourceReaderFromURL(mp4, a, out r), "열기");
            // This constant selects the first video stream in the source reader API.
            const int first = unchecked((int)0xFFFFFFFC);
            IMFMediaType t = MF.Type(Guids.MediaType_Video, Guids.Video_RGB32);
            MF.Check(r.SetCurrentMediaType(first, IntPtr.Zero, t), "RGB32");
            IMFMediaType cur; r.GetCurrentMediaType(first, out cur);
            // The frame size attribute packs width in the high 32 bits and height in the low 32
            // bits, so 1920×1080 comes apart as 1920 and 1080.
            long size = MF.GetU64(cur, Guids.MT_FRAME_SIZE, 0);
            int w = (int)(size >> 32), h = (int)(size & 0xFFFFFFFF);

            IMFSample best = null; long bt = 0;
            // Keeps only the latest sample and releases the one before it. The loop stops at end
            // of stream (flag 0x2), at a timestamp of 2 seconds or more, or after 200 reads. A
            // read with no sample is skipped.
            for (int i = 0; i < 200; i++) {
                int flags; int idx; IMFSample sm;
                r.ReadSample(first, 0, out idx, out flags, out bt, out sm);
                if (sm == null) { if ((flags & 0x2) != 0) break; continue; }
                if (best != null) Marshal.ReleaseComObject(best);
                best = sm;
                if (bt >= 20000000L) break; // 2초 뒤의 화면
            }
            IMFMediaBuffer b;
            best.ConvertToContiguousBuffer(out b);
            IntPtr p; int max, len;
            b.Lock(out p, out max, out len);
            // The bitmap wraps the locked buffer without copying, with a stride of w*4, so it must
            // be saved before Unlock.
            using (var bmp = new Bitmap(w, h, w * 4, PixelFormat.Format32bppRgb, p)) bmp.Save(png);
            b.Unlock();
            Marshal.ReleaseComObject(best);
            // Timestamps are in 100-ns units, so 20000000 prints as "2.00s".
            return w + "x" + h + " at " + (bt / 1e7).ToString("0.00") + "s len " + len;
        }

        [STAThread]
        static void Main(string[] args) {
            // 기능 점검: --test 파일 초 [1=소리] [1=마이크] [너비 높이]
            if (args.Length >= 3 && args[0] == "--test") {
                var bounds = Screen.PrimaryScreen.Bounds;
                string log = "";
                // Records the whole primary screen at its own size unless a width and height are
                // given. Both must be present, which needs seven arguments.
                var r = new Recorder { Area = bounds, OutW = bounds.Width, OutH = bounds.Height, Path = args[1] };
                if (args.Length > 6) { r.OutW = int.Parse(args[5]); r.OutH = int.Parse(args[6]); }
                string why;
                if (args.Length > 3 && args[3] == "1") { r.Sys = AudioSource.Open(true, out why); log += "sys " + (r.Sys != null) + " " + why + "\r\n"; }
                if (args.Length > 4 && args[4] == "1") { r.Mic = AudioSource.Open(false, out why); log += "mic " + (r.Mic != null) + " " + why + "\r\n"; }
                r.Start();
                // With a length of 10, this records 5 s, pauses for 1 s, then records another 5 s.
                Thread.Sleep(int.Parse(args[2]) * 1000 / 2);
                r.Paused = true; Thread.Sleep(1000); r.Paused = false;
                Thread.Sleep(int.Parse(args[2]) * 1000 / 2);
                // Wait blocks until the recorder finishes, so the counters and Error read below
                // are final.
                r.Stop = true; r.Wait();
                log += "area " + bounds + " out " + r.OutW + "x" + r.OutH + " frames " + r.Frames + " dropped " + r.Dropped +
                       " elapsed " + r.Elapsed + "\r\nerror " + r.Error + "\r\n";
                if (File.Exists(args[1])) {
                    MF.Startup();
                    try { var i = Transcoder.Probe(args[1]); log += "file " + i.FileSize + "B " + i.W + "x" + i.H + " " + (i.Duration100ns / 1e7).ToString("0.00") + "s audio " + i.HasAudio + " fps " + i.Fps; }
                    catch (Exception e) { log += "probe " + e.Message; }
                }
                // 저장된 영상에서 한 장면을 PNG로 꺼내 본다.
                try { log += "\r\nframe " + SaveFrame(args[1], args[1] + ".png"); }
                catch (Exception e) { log += "\r\nframe fail " + e.Message; }
                File.WriteAllText(args[1] + ".txt", log);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new RecForm();
            // --guitest and --shot both test args[0], so at most one of them applies.
            if (args.Length >= 3 && args[0] == "--guitest") form.Shown += (s, e) => form.AutoTest(args[1], args[2]);
            if (args.Length >= 2 && args[0] == "--shot") {
                form.Shown += (s, e) => form.ShotMode();
                // 광고 사진용: 화면 밖에 놓고 2초 뒤 그림만 저장하고 닫는다.
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-4000, -4000);
                form.ShowInTaskbar = false;
                // Runs after the ShotMode handler because it was added later, so the capture shows
                // the sample texts.
                form.Shown += (s, e) => {
                    var t = new System.Windows.Forms.Timer { Interval = 2000 };
                    t.Tick += (s2, e2) => { t.Stop();
                        using (var bmp = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height)); bmp.Save(args[1]); }
                        Application.Exit(); };
                    t.Start();
                };
            }
            Application.Run(form);
        }
    }
}
