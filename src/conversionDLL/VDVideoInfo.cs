using System;
using System.Runtime.InteropServices;

/* Native format context: a VDVideoInfo header followed by nCodecs VDCodecInfo entries. */
namespace conversionDLL
{
    /// <summary>
    /// Fields sit at 0, 4, 8, 16, 24, 28 and 32, 40 bytes in all. These are the offsets Decoder
    /// reads, so the order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VDVideoInfo
    {
        public Int32 nCodecs;
        public Int32 bit_rate;
        public Int64 duration;      // milliseconds
        public Int64 file_size;
        public Int32 makerCode;
        public Int32 modelCode;
        // MDPM recording date, eight BCD bytes from the high byte down:
        // time zone, year (two bytes), month, day, hour, minute, second
        public Int64 datetime;
    }

    /// <summary>
    /// Size pads each entry to 576 bytes. Decoder steps entries by that and reads fields at fixed
    /// offsets, e.g. fps at 544.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 576)]
    public unsafe struct VDCodecInfo
    {
        public fixed sbyte codec_id_name[255];
        public fixed sbyte codec_type_name[265];
        public Int32 width;
        public Int32 height;
        public Int32 bit_rate;
        public Int32 duration;
        public Int32 nFrames;
        public double fps;
        public byte interlaced;
        public Int32 aspect_ratio_width;
        public Int32 aspect_ratio_height;
    }
}
