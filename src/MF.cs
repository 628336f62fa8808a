/*
 * Thin helpers over the Media Foundation calls. Check turns a negative HRESULT into a COMException
 * that carries the step's name and the code in hex. The setters and Type fill attribute stores and
 * media types for callers, and Guids gathers the keys and type identifiers they pass. Startup must
 * run before any other Media Foundation call.
 */
using System;
using System.Runtime.InteropServices;

namespace CyraliaMedia {
    /// <summary>Media Foundation을 짧게 부르는 도우미. 날것의 MF 호출은 다른 부분에 있다.</summary>
    public static partial class MF {
        /// <summary>
        /// A flags value of 0 is MFSTARTUP_FULL.
        /// </summary>
        public static void Startup() { Check(MFStartup(0x20070, 0), "MFStartup"); } // MF_VERSION

        /// <summary>
        /// Only failure codes throw, because they are negative as signed ints; success codes such
        /// as S_FALSE pass. For example, 0x80004005 gives a message ending in "(0x80004005)".
        /// </summary>
        public static void Check(int hr, string what) { if (hr < 0) throw new COMException(what + " 실패 (0x" + hr.ToString("X8") + ")", hr); }

        public static void U32(IMFAttributes a, Guid key, int v) { a.SetUINT32(key, v); }
        public static void U64(IMFAttributes a, Guid key, long v) { a.SetUINT64(key, v); }
        /// <summary>
        /// Returns def when the key is missing or the getter reports failure. Probe passes 0, so a
        /// missing size or rate reads as zero.
        /// </summary>
        public static long GetU64(IMFAttributes a, Guid key, long def) { long v; return a.GetUINT64(key, out v) < 0 ? def : v; }

        /// <summary>
        /// Creates an empty media type and sets only its major type and subtype. Callers add size,
        /// rate or audio fields afterwards.
        /// </summary>
        public static IMFMediaType Type(Guid major, Guid sub) {
            IMFMediaType t;
            Check(MFCreateMediaType(out t), "MFCreateMediaType");
            t.SetGUID(Guids.MT_MAJOR_TYPE, major); t.SetGUID(Guids.MT_SUBTYPE, sub);
            return t;
        }
    }

    /// <summary>mfapi.h의 GUID 가운데 쓰는 것만.</summary>
    public static class Guids {
        /// <summary>
        /// Set on the attributes given to a source reader, it lets the reader convert decoded video
        /// to formats such as RGB32.
        /// </summary>
        public static readonly Guid SR_ENABLE_ADVANCED_VIDEO_PROCESSING = new Guid("0f81da2c-b537-4672-a8b2-a681b17307a3");
        public static readonly Guid MediaType_Video = new Guid("73646976-0000-0010-8000-00aa00389b71"), MediaType_Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
        public static readonly Guid Video_RGB32 = new Guid("00000016-0000-0010-8000-00aa00389b71"), Video_H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
        public static readonly Guid Audio_AAC = new Guid("00001610-0000-0010-8000-00aa00389b71"), Audio_PCM = new Guid("00000001-0000-0010-8000-00aa00389b71");
        public static readonly Guid MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"), MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d"), MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        public static readonly Guid MT_AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e"), MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        public static readonly Guid MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6"), MT_DEFAULT_STRIDE = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        public static readonly Guid MT_AUDIO_NUM_CHANNELS = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a"), MT_AUDIO_SAMPLES_PER_SECOND = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
        public static readonly Guid MT_AUDIO_BITS_PER_SAMPLE = new Guid("f2deb57f-40fa-4764-aa33-ed4f2d1ff669"), MT_AUDIO_BLOCK_ALIGNMENT = new Guid("322de230-9eeb-43bd-ab7a-ff412251541d");
        /// <summary>
        /// PD_DURATION is read through the source reader's presentation attribute, in units of 100
        /// ns.
        /// </summary>
        public static readonly Guid MT_AUDIO_AVG_BYTES_PER_SECOND = new Guid("1aab75c8-cfef-451c-ab95-ac034b8e1731"), PD_DURATION = new Guid("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    }
}
