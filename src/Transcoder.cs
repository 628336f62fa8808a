using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CyraliaMedia {
    public static class Transcoder {
        public sealed class Info { public long FileSize, Duration100ns; public int W, H; public bool HasAudio; public double Fps; }

        // 소스 리더로 영상 파일의 크기·길이·소리·프레임 수를 읽는다. MF.Startup이 먼저 불려 있어야 한다.
        public static Info Probe(string path) {
            var i = new Info { FileSize = new FileInfo(path).Length };
            IMFSourceReader r;
            MF.Check(MF.MFCreateSourceReaderFromURL(path, null, out r), "열기");
            // PD_DURATION comes as a PROPVARIANT (VT_UI8) whose value sits at offset 8.
            IntPtr pv = Marshal.AllocHGlobal(24);
            try { MF.Check(r.GetPresentationAttribute(-1, Guids.PD_DURATION, pv), "길이"); i.Duration100ns = Marshal.ReadInt64(pv, 8); }
            finally { Marshal.FreeHGlobal(pv); }
            IMFMediaType t;
            // 0xFFFFFFFC and 0xFFFFFFFD pick the first video and the first audio stream.
            MF.Check(r.GetNativeMediaType(unchecked((int)0xFFFFFFFC), 0, out t), "영상");
            long size = MF.GetU64(t, Guids.MT_FRAME_SIZE, 0), rate = MF.GetU64(t, Guids.MT_FRAME_RATE, 0);
            i.W = (int)(size >> 32); i.H = (int)(size & 0xFFFFFFFF);
            i.Fps = (rate >> 32) / (double)(rate & 0xFFFFFFFF);
            i.HasAudio = r.GetNativeMediaType(unchecked((int)0xFFFFFFFD), 0, out t) >= 0;
            return i;
        }
    }
}
