/*
 * Builds a two-codec format context in unmanaged memory, reads it back through Decoder, converts
 * it to 24p and frees it. It then opens and closes one FFMpeg session and prints the collected
 * log. Initialization comes first and cleanup last, around every other call.
 */
using System;
using System.Runtime.InteropServices;
using conversionDLL;

unsafe
{
    Decoder.conversionInit();

    // A format context as the demuxer fills it.
    IntPtr ptr = Marshal.AllocHGlobal(sizeof(VDVideoInfo) + 2 * sizeof(VDCodecInfo));
    VDVideoInfo* info = (VDVideoInfo*)ptr;
    *info = new VDVideoInfo { nCodecs = 2, bit_rate = 24000000, duration = 60000, file_size = 180000000,
        makerCode = 0x1011, modelCode = 0x2001, datetime = 0x0020080714134510 };
    // info + 1 advances by one whole header, so the codec array starts right after it, which is
    // what the allocation size above makes room for.
    VDCodecInfo* codecs = (VDCodecInfo*)(info + 1);
    codecs[0] = new VDCodecInfo { width = 1920, height = 1080, fps = 29.97, interlaced = 1 };
    codecs[1] = new VDCodecInfo { bit_rate = 256000, duration = 60000 };
    // Writes each name plus a zero terminator into the fixed buffers of entries that already sit
    // in unmanaged memory.
    Module1.String2CharPtr("h264", codecs[0].codec_id_name);
    Module1.String2CharPtr("video", codecs[0].codec_type_name);
    Module1.String2CharPtr("ac3", codecs[1].codec_id_name);
    Module1.String2CharPtr("audio", codecs[1].codec_type_name);

    FormatDetailsClass f = Decoder.getFormatDetails(ptr);
    Console.WriteLine($"{f.nCodecs} codecs, {f.bit_rate} bit/s, {f.duration} ms, {f.file_size} bytes");
    for (int i = 0; i < f.nCodecs; i++)
    {
        CodecDetailsClass c = Decoder.getCodecDetails(ptr, i);
        // fps1000 is frames per second times 1000, so dividing by 1000.0 prints 29.97 rather than
        // an integer.
        Console.WriteLine($"{c.codec_type_name} {c.codec_id_name} {c.width}x{c.height} {c.fps1000 / 1000.0} fps");
    }
    Console.WriteLine($"{Decoder.getMakerName(f.makerCode)} {Decoder.getModelName(f.makerCode, f.modelCode)}, "
        + $"pulldown {Decoder.getModelPulldown(f.makerCode, f.modelCode)}, {Decoder.getDateTimeLongString(f.datetime)}");

    Decoder.convertFormatContext24p(ptr);
    Console.WriteLine($"after 24p: {Decoder.getCodecDetails(ptr, 0).fps1000 / 1000.0} fps");
    Decoder.freeFormatContext(ptr);
    Logger.log("format context converted and freed\n");

    FFMpeg ffmpeg = new FFMpeg();
    Console.WriteLine($"ffmpeg {ffmpeg.open()}: \"{ffmpeg.getError()}\"");
    ffmpeg.close();

    Console.Write(Logger.getLog());
    Decoder.conversionCleanup();
}
