/*
 * Declares the P/Invoke entry points into the BASS and BASS_FX native libraries, the structs those
 * calls fill, and the flag and attribute values passed with them. Each extern maps one native
 * function by name, apart from BASS_StreamCreateFileMem, which reaches BASS_StreamCreateFile
 * through EntryPoint with a pointer in place of a path. LastError turns the thread's last error
 * code into text.
 */
using System.Runtime.InteropServices;

namespace DallaTia.Desktop.Engine;

/// <summary>
/// The BASS and BASS_FX calls the engine makes, with the documented values of
/// the constants it names.
/// </summary>
internal static class BassNative
{
    /// <summary>
    /// These names have no file extension; .NET's library probing completes them according to each
    /// platform's library naming.
    /// </summary>
    private const string Bass = "bass";
    private const string BassFx = "bass_fx";

    public const int BASS_ERROR_ALREADY = 14;
    public const int BASS_DEVICE_ENABLED = 1;
    public const int BASS_DEVICE_DEFAULT = 2;
    /// <summary>
    /// The flag values are single bits, so they combine with |, e.g. BASS_STREAM_DECODE |
    /// BASS_SAMPLE_FLOAT is 0x200100.
    /// </summary>
    public const int BASS_SAMPLE_FLOAT = 0x100;
    public const int BASS_STREAM_PRESCAN = 0x20000;
    public const int BASS_STREAM_DECODE = 0x200000;
    /// <summary>
    /// 0x80000000 is above int.MaxValue, so unchecked keeps the bit pattern and the constant is
    /// int.MinValue; ORed into flags, it still sets the top bit.
    /// </summary>
    public const int BASS_UNICODE = unchecked((int)0x80000000);
    public const int BASS_ATTRIB_VOL = 2;
    public const int BASS_ATTRIB_VOLDSP = 19;
    public const int BASS_ACTIVE_PLAYING = 1;
    public const int BASS_LEVEL_STEREO = 2;
    public const int BASS_LEVEL_VOLPAN = 8;
    public const int BASS_SYNC_END = 2;
    public const int BASS_FX_FREESOURCE = 0x10000;
    /// <summary>
    /// BASS_ATTRIB_TEMPO has the same value as BASS_FX_FREESOURCE, but one is an attribute id and
    /// the other a flag bit, so they go in different arguments and never meet.
    /// </summary>
    public const int BASS_ATTRIB_TEMPO = 0x10000;
    public const int BASS_ATTRIB_TEMPO_PITCH = 0x10001;
    public const int BASS_FX_BFX_PEAKEQ = 0x10004;

    /// <summary>
    /// Sequential layout makes the fields match the native struct in order; reordering or retyping
    /// them would misread what BASS writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BASS_DEVICEINFO
    {
        // UTF-8 text outside Windows
        public IntPtr name;
        public IntPtr driver;
        public int flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BASS_CHANNELINFO
    {
        public int freq;
        public int chans;
        public int flags;
        public int ctype;
        public int origres;
        public int plugin;
        public int sample;
        public IntPtr filename;
    }

    /// <summary>
    /// The caller fills this struct and passes it by ref to BASS_FXSetParameters, which reads it in
    /// this field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BASS_BFX_PEAKEQ
    {
        public int lBand;
        public float fBandwidth;
        public float fQ;
        public float fCenter;
        public float fGain;
        public int lChannel;
    }

    public delegate void SyncProc(int handle, int channel, int data, IntPtr user);

    /// <summary>
    /// The bool returns use .NET's default marshalling, a four-byte value; false means the call
    /// failed, and the reason is left for LastError.
    /// </summary>
    [DllImport(Bass)]
    public static extern bool BASS_Init(int device, int freq, int flags, IntPtr win, IntPtr clsid);

    [DllImport(Bass)]
    public static extern int BASS_GetVersion();

    [DllImport(Bass)]
    public static extern int BASS_ErrorGetCode();

    [DllImport(Bass)]
    public static extern bool BASS_GetDeviceInfo(int device, out BASS_DEVICEINFO info);

    [DllImport(Bass)]
    public static extern bool BASS_SetDevice(int device);

    // A path is passed as UTF-16, which BASS reads on every platform when the flags hold BASS_UNICODE.
    [DllImport(Bass)]
    public static extern int BASS_StreamCreateFile(
        bool fIle, [MarshalAs(UnmanagedType.LPWStr)] string file, long offset, long length, int flags);

    // The same entry point, reading from memory when its first argument is true
    [DllImport(Bass, EntryPoint = "BASS_StreamCreateFile")]
    public static extern int BASS_StreamCreateFileMem(bool fMem, IntPtr file, long offset, long length, int flags);

    [DllImport(Bass)]
    public static extern bool BASS_StreamFree(int handle);

    [DllImport(Bass)]
    public static extern bool BASS_ChannelPlay(int handle, bool restart);

    [DllImport(Bass)]
    public static extern bool BASS_ChannelPause(int handle);

    [DllImport(Bass)]
    public static extern int BASS_ChannelIsActive(int handle);

    /// <summary>
    /// Positions and lengths are 64-bit byte counts; BASS_ChannelBytes2Seconds and
    /// BASS_ChannelSeconds2Bytes convert them to and from seconds for a given channel.
    /// </summary>
    [DllImport(Bass)]
    public static extern long BASS_ChannelGetPosition(int handle, int mode);

    [DllImport(Bass)]
    public static extern long BASS_ChannelGetLength(int handle, int mode);

    [DllImport(Bass)]
    public static extern bool BASS_ChannelSetPosition(int handle, long pos, int modes);

    [DllImport(Bass)]
    public static extern long BASS_ChannelSeconds2Bytes(int handle, double pos);

    [DllImport(Bass)]
    public static extern double BASS_ChannelBytes2Seconds(int handle, long pos);

    [DllImport(Bass)]
    public static extern bool BASS_ChannelSetAttribute(int handle, int attrib, float value);

    [DllImport(Bass)]
    public static extern bool BASS_ChannelSlideAttribute(int handle, int attrib, float value, int time);

    /// <summary>
    /// The native call fills levels in place, so the caller sizes the array before the call.
    /// </summary>
    [DllImport(Bass)]
    public static extern bool BASS_ChannelGetLevelEx(int handle, [Out] float[] levels, float length, int flags);

    // The caller keeps the delegate alive for as long as the stream can call it.
    [DllImport(Bass)]
    public static extern int BASS_ChannelSetSync(int handle, int type, long param, SyncProc proc, IntPtr user);

    [DllImport(Bass)]
    public static extern int BASS_ChannelSetFX(int handle, int type, int priority);

    [DllImport(Bass)]
    public static extern bool BASS_ChannelRemoveFX(int handle, int fx);

    [DllImport(Bass)]
    public static extern bool BASS_FXSetParameters(int handle, ref BASS_BFX_PEAKEQ par);

    [DllImport(Bass)]
    public static extern bool BASS_ChannelGetInfo(int handle, out BASS_CHANNELINFO info);

    // -1 once the decoding has ended, or on an error
    [DllImport(Bass)]
    public static extern int BASS_ChannelGetData(int handle, [Out] float[] buffer, int length);

    [DllImport(BassFx)]
    public static extern int BASS_FX_GetVersion();

    [DllImport(BassFx)]
    public static extern int BASS_FX_TempoCreate(int chan, int flags);

    /// <summary>The calling thread's last BASS error, in words.</summary>
    public static string LastError()
    {
        // Call this on the same thread soon after the failing call, before another BASS call
        // replaces the code.
        var code = BASS_ErrorGetCode();
        // Codes not listed fall to the default arm, e.g. code 4 gives "BASS error 4 (unknown
        // problem)", while code 14 gives "BASS error 14 (already started)".
        var words = code switch
        {
            1 => "out of memory",
            2 => "file can't be opened",
            3 => "no free or valid driver",
            5 => "invalid handle",
            6 => "unsupported sample format",
            7 => "invalid position",
            8 => "the output isn't started",
            14 => "already started",
            17 => "the file holds no sound",
            19 => "illegal type",
            20 => "illegal parameter",
            23 => "illegal device number",
            24 => "not playing",
            37 => "not available",
            38 => "the channel is or isn't a decoding channel",
            41 => "unsupported file format",
            44 => "codec not available",
            45 => "the channel has ended",
            _ => "unknown problem",
        };
        return $"BASS error {code} ({words})";
    }
}
