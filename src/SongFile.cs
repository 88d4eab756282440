/*
 * Turns audio files into interleaved float samples and derives two things from them: a text
 * waveform and a numeric id. Read starts COM and Media Foundation on the calling thread and opens
 * a source reader. It asks that reader for float output, reads back the channel count and rate the
 * reader settled on, and gathers every sample buffer into one Pcm. Levels takes that Pcm and maps
 * the smoothed loudness of each twentieth-second window to one character. Id works from the file
 * name alone and needs no decoding.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace StationShip;

/// <summary>
/// Decodes audio files to float PCM through Windows Media Foundation,
/// calling its COM interfaces through raw vtable slots.
/// </summary>
internal static class SongFile
{
    private const int MfVersion = 0x20070;
    private const int FirstAudio = unchecked((int)0xFFFFFFFD);
    /// <summary>
    /// Tested as one bit within the flags that ReadSample returns, not compared as a whole value.
    /// </summary>
    private const int EndOfStream = 2;

    /// <summary>
    /// Per the labels at the SetGUID calls, _major and _subtype are attribute keys, and _audio and
    /// _float are the values set under them.
    /// </summary>
    private static Guid _major = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static Guid _subtype = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static Guid _audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
    private static Guid _float = new Guid("00000003-0000-0010-8000-00AA00389B71");
    /// <summary>
    /// Attribute keys read back from the negotiated media type with GetUINT32.
    /// </summary>
    private static Guid _channels = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    private static Guid _rate = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IntPtr type);

    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSourceReaderFromURL(string url, IntPtr attributes, out IntPtr reader);

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(IntPtr reserved, int mode);

    /// <summary>Reads entry i of a COM object's vtable.</summary>
    private static unsafe void* Slot(IntPtr o, int i)
    {
        // The first pointer-sized word of a COM object holds its vtable address, and entries are
        // function pointers in declaration order.
        void** vtable = *(void***)o;
        return vtable[i];
    }

    private static void Ok(int hr, string what)
    {
        // HRESULTs with the sign bit set are failures, so zero and positive success codes pass.
        if (hr < 0)
        {
            throw new Exception($"{what} failed, 0x{hr:X8}");
        }
    }

    /// <summary>
    /// Decodes the whole file to interleaved float samples: a source reader on its first audio
    /// stream, asked for float PCM so that it puts the decoder in, then read to the end.
    /// </summary>
    public static unsafe Pcm Read(string path)
    {
        // This worker thread joins COM; "already joined" answers are fine.
        CoInitializeEx(IntPtr.Zero, 0);
        Ok(MFStartup(MfVersion, 0), "MFStartup");
        // Each starts at zero so the finally blocks release only what was created if a later step
        // throws.
        IntPtr reader = IntPtr.Zero, want = IntPtr.Zero, got = IntPtr.Zero;
        try
        {
            Ok(MFCreateSourceReaderFromURL(path, IntPtr.Zero, out reader), "MFCreateSourceReaderFromURL");
            // IMFSourceReader: 4 SetStreamSelection, 6 GetCurrentMediaType, 7 SetCurrentMediaType,
            // 9 ReadSample.
            Ok(((delegate* unmanaged[Stdcall]<IntPtr, int, int, int>)Slot(reader, 4))(reader, FirstAudio, 1), "SetStreamSelection");
            Ok(MFCreateMediaType(out want), "MFCreateMediaType");
            // These are local copies because & cannot take the address of a static field outside a
            // fixed statement.
            Guid major = _major, audio = _audio, subtype = _subtype, fl = _float, channels = _channels, rate = _rate;
            // IMFAttributes: 7 GetUINT32, 24 SetGUID.
            var setGuid = (delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)Slot(want, 24);
            Ok(setGuid(want, &major, &audio), "SetGUID major type");
            Ok(setGuid(want, &subtype, &fl), "SetGUID subtype");
            Ok(((delegate* unmanaged[Stdcall]<IntPtr, int, int*, IntPtr, int>)Slot(reader, 7))(reader, FirstAudio, null, want), "SetCurrentMediaType");
            // Reads back the type the reader settled on; channels and rate were never requested,
            // so only this object carries them.
            Ok(((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr*, int>)Slot(reader, 6))(reader, FirstAudio, &got), "GetCurrentMediaType");
            var getU32 = (delegate* unmanaged[Stdcall]<IntPtr, Guid*, int*, int>)Slot(got, 7);
            int ch, hz;
            Ok(getU32(got, &channels, &ch), "GetUINT32 channels");
            Ok(getU32(got, &rate, &hz), "GetUINT32 sample rate");

            var data = new System.Collections.Generic.List<float>();
            var readSample = (delegate* unmanaged[Stdcall]<IntPtr, int, int, int*, int*, long*, IntPtr*, int>)Slot(reader, 9);
            while (true)
            {
                int stream, flags;
                long time;
                IntPtr sample = IntPtr.Zero, buffer = IntPtr.Zero;
                // Flags 0 makes this a blocking read that fills stream, flags, time and sample.
                Ok(readSample(reader, FirstAudio, 0, &stream, &flags, &time, &sample), "ReadSample");
                try
                {
                    // A read can end the stream with no sample, or hand out a sample and no end.
                    if (sample != IntPtr.Zero)
                    {
                        // IMFSample 41 ConvertToContiguousBuffer; IMFMediaBuffer 3 Lock, 4 Unlock.
                        Ok(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)Slot(sample, 41))(sample, &buffer), "ConvertToContiguousBuffer");
                        byte* bytes;
                        int max, len;
                        Ok(((delegate* unmanaged[Stdcall]<IntPtr, byte**, int*, int*, int>)Slot(buffer, 3))(buffer, &bytes, &max, &len), "Lock");
                        // len is the byte count of valid data and each sample is a 4-byte float,
                        // so 4096 bytes give 1024 floats.
                        var chunk = new float[len / 4];
                        Marshal.Copy((IntPtr)bytes, chunk, 0, chunk.Length);
                        ((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(buffer, 4))(buffer);
                        data.AddRange(chunk);
                    }
                }
                finally { Release(buffer); Release(sample); }
                // Checked after the sample is stored, so a read that both delivers data and ends
                // the stream keeps its data.
                if ((flags & EndOfStream) != 0) break;
            }
            // Data stays interleaved, with each frame holding one value per channel in order.
            return new Pcm { Data = data.ToArray(), Channels = ch, Rate = hz };
        }
        finally { Release(got); Release(want); Release(reader); }

        // IUnknown 2 Release.
        static void Release(IntPtr o)
        {
            // Slot 2 is Release, and zero pointers are skipped.
            if (o != IntPtr.Zero) ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Slot(o, 2))(o);
        }
    }

    /// <summary>One waveform character per twentieth of a second.</summary>
    public static string Levels(Pcm s)
    {
        // At 48000 Hz a window is 2400 frames, and frames past the last whole window are ignored.
        int window = s.Rate / 20;
        int slots = s.Frames / Math.Max(window, 1);
        var rms = new float[slots];
        // Starting above zero keeps the later division finite for silent audio and stops
        // near-silent files from being scaled up to full height.
        float peak = 0.001f;

        // One-pole low-pass smoothing: 942.4777... is 2π·150, so the cutoff is near 150 Hz. At
        // 48000 Hz, k ≈ 0.0195.
        float k = 1f - (float)Math.Exp(-942.4777960769379 / s.Rate);
        // lp carries over between windows, so each window starts from the previous window's filter
        // state.
        float lp = 0f;
        for (int n = 0; n < slots; n++)
        {
            double sum = 0;
            for (int i = 0; i < window; i++)
            {
                float v = 0;
                // Sums one frame's channels; the division by Channels below mixes them to mono
                // before filtering.
                for (int c = 0; c < s.Channels; c++) v += s.Data[((n * window + i) * s.Channels) + c];
                lp += (v / s.Channels - lp) * k;
                sum += lp * lp;
            }
            // Root mean square of the filtered signal over the window.
            rms[n] = (float)Math.Sqrt(sum / window);
            if (rms[n] > peak) peak = rms[n];
        }

        var glyphs = new char[slots];
        for (int n = 0; n < slots; n++)
        {
            // Scaled against the loudest window and truncated to 0..63, so a window at half the
            // peak gives 31.
            int level = (int)(Math.Min(rms[n] / peak, 1f) * 63);
            // Characters run from '0' (48) to 'o' (111).
            glyphs[n] = (char)(48 + level);
        }
        return new string(glyphs);
    }

    /// <summary>Deterministic id for a source file.</summary>
    public static int Id(string fileName)
    {
        // 32-bit FNV-1a: xor in each character, then multiply, wrapping in uint arithmetic.
        uint hash = 2166136261;
        // Lowercasing gives names that differ only by case the same id.
        string name = fileName.ToLowerInvariant();
        for (int n = 0; n < name.Length; n++)
        {
            hash = (hash ^ name[n]) * 16777619;
        }
        // The remainder is below 8000000, so ids fall in 1000..8000999 and the cast to int cannot
        // overflow.
        return 1000 + (int)(hash % 8000000u);
    }

    public sealed class Pcm
    {
        public float[] Data;
        public int Channels;
        public int Rate;
        /// <summary>
        /// Integer division drops a trailing partial frame, and Channels must be nonzero.
        /// </summary>
        public int Frames => Data.Length / Channels;
    }
}
