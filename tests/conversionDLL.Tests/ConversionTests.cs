/*
 * Exercises the Decoder, Logger, ASFMuxer and FFMpeg front ends against the static state in
 * Module1. The tests read back a hand-built format context and its 24p conversion, and check log
 * buffering and file logging, abort and percentage, the maker/model table, date strings, settings
 * setters and ffmpeg handles. Several tests read or write Module1 fields directly to see what the
 * front ends changed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using conversionDLL;
using Xunit;

// One class: Module1 keeps static state, so these tests must not run in parallel.
public unsafe class ConversionTests
{
    [Fact]
    public void FormatContextIsReadAndConvertedTo24p()
    {
        // Same layout as in the example, one header followed by two codec entries, released at the
        // end by freeFormatContext.
        IntPtr ptr = Marshal.AllocHGlobal(sizeof(VDVideoInfo) + 2 * sizeof(VDCodecInfo));
        VDVideoInfo* info = (VDVideoInfo*)ptr;
        *info = new VDVideoInfo { nCodecs = 2, bit_rate = 24000, duration = 65000, file_size = 5L << 32,
            makerCode = 0x1011, modelCode = 0x2001, datetime = 0x0020080714134510 };
        VDCodecInfo* codecs = (VDCodecInfo*)(info + 1);
        // Codec 0 keeps empty names; it is there to watch the 24p conversion.
        codecs[0] = new VDCodecInfo { fps = 29.97, interlaced = 1 };
        codecs[1] = new VDCodecInfo { width = 7, height = 8, bit_rate = 256000, duration = 64000, nFrames = 9,
            fps = 25, aspect_ratio_width = 16, aspect_ratio_height = 9 };
        Module1.String2CharPtr("ac3", codecs[1].codec_id_name);
        Module1.String2CharPtr("audio", codecs[1].codec_type_name);

        FormatDetailsClass f = Decoder.getFormatDetails(ptr);
        Assert.Equal((2, 24000, 65000, 5L << 32, 0x1011, 0x2001, 0x0020080714134510),
            (f.nCodecs, f.bit_rate, f.duration, f.file_size, f.makerCode, f.modelCode, f.datetime));
        CodecDetailsClass c = Decoder.getCodecDetails(ptr, 1);
        // fps 25 is expected back as fps1000 25000, that is, fps times 1000.
        Assert.Equal(("ac3", "audio", 7, 8, 256000, 64000, 9, 16, 9, 25000),
            (c.codec_id_name, c.codec_type_name, c.width, c.height, c.bit_rate, c.duration, c.nFrames,
            c.aspect_ratio_width, c.aspect_ratio_height, c.fps1000));

        Decoder.convertFormatContext24p(ptr);
        // 29.97 fps interlaced is expected to become 23.98 fps, read as 23980, with the interlaced
        // flag cleared in place.
        Assert.Equal(23980, Decoder.getCodecDetails(ptr, 0).fps1000);
        Assert.Equal(0, codecs[0].interlaced);
        Decoder.freeFormatContext(ptr);
    }

    [Fact]
    public void LogCollectsTextUntilCleared()
    {
        Logger.clearLog();
        Logger.log("one\n");
        // é is one byte in Latin-1, so it survives a round trip that writes and reads one byte per
        // character.
        Logger.log("café\n");
        Assert.Equal("one\ncafé\n", Logger.getLog());
        Logger.clearLog();
        Assert.Equal("", Logger.getLog());
    }

    [Fact]
    public void FileLoggingStopsAtEndFileLogging()
    {
        // Deleting first leaves only this test's output in the file, since init opens it for
        // append.
        File.Delete("conversion.log");
        Decoder.conversionInit();
        Logger.log("to file\n");
        Logger.endFileLogging();
        Logger.log("memory only\n");
        Assert.Equal("to file\n", File.ReadAllText("conversion.log"));
        // EndsWith rather than Equal, because the in-memory log is not cleared here and may hold
        // text from other tests.
        Assert.EndsWith("memory only\n", Logger.getLog());
        Decoder.conversionCleanup();
    }

    [Fact]
    public void AbortAndPercentage()
    {
        Logger.doAbort();
        Assert.True(Module1.abort);
        Module1.percentage = 42.5;
        Assert.Equal(42.5, Logger.getPercentage());
        Logger.resetPercentage();
        Assert.Equal(0, Logger.getPercentage());
    }

    [Fact]
    public void MakerModelAndPulldown()
    {
        Assert.Equal("Canon", Decoder.getMakerName(0x1011));
        Assert.Equal("HG20", Decoder.getModelName(0x1011, 0x2001));
        Assert.Equal(1, Decoder.getModelPulldown(0x1011, 0x2001));
        Assert.Equal(0, Decoder.getModelPulldown(0x0103, 0x0300));
        Assert.Equal("Unknown", Decoder.getMakerName(0x9999));
        Assert.Equal("Unknown", Decoder.getModelName(0x1011, 0x9999));
        // An unknown model under a known maker still yields pulldown 0.
        Assert.Equal(0, Decoder.getModelPulldown(0x1011, 0x9999));
    }

    [Fact]
    public void RecordingDateStrings()
    {
        Assert.Equal("2008-07-14 13:45:10", Decoder.getDateTimeLongString(0x0020080714134510));
        Assert.Equal("2008-07-14", Decoder.getDateTimeShortString(0x0020080714134510));
        Assert.Equal("2011-12-31 23:59:59", Decoder.getDateTimeLongString(0x0020111231235959));
    }

    [Fact]
    public void SettingsReachModule1()
    {
        new ASFMuxer().SetQuality(3, 8, 60, 2);
        Decoder.setDemoCutoff(30000);
        Decoder.setPulldownPattern(1);
        Decoder.setFileSize(5L << 32);
        // 30000u matches demoCutoffMS being a uint, so the tuple element types agree.
        Assert.Equal((3, 8, 60, 2, 30000u, 1, 5L << 32), (Module1.asfComplexity, Module1.asfQP,
            Module1.asfMaxKeyFrameDist, Module1.asfNumBFrames, Module1.demoCutoffMS, Module1.pulldownPattern,
            Module1.fileSize));
    }

    [Fact]
    public void FFMpegSessionsAreSeparate()
    {
        FFMpeg a = new FFMpeg(), b = new FFMpeg();
        Assert.NotEqual(a.open(), b.open());
        Assert.Equal("", a.getError());
        Assert.Equal("", b.getError());
        a.close();
        // After close the handle has no entry, while b's session is untouched.
        Assert.Equal("invalid handle", a.getError());
        Assert.Equal("", b.getError());
    }
}
