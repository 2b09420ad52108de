/*
 * Wraps a native conversion library for managed callers: Decoder, Logger, ASFMuxer and FFMpeg
 * forward calls to Module1 and turn the C strings it returns into .NET strings. The native video
 * info block, passed around as an IntPtr, is read by raw byte offsets. getFormatDetails reads the
 * file-level header at its start, and getCodecDetails walks fixed-size codec entries that follow
 * it. FormatDetailsClass and CodecDetailsClass are plain holders filled from that block. Errors in
 * both readers go to Logger, which copies the text into a native buffer for internal_log.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

/* Interop class that is a representation of the classes that are in the cpp file for
 * interop to call. Uses the functions that are exported in the *.h files. */
namespace conversionDLL
{
    public class FormatDetailsClass
    {
        /// <summary>
        /// Read from byte 0 of the info block; valid codec indices for getCodecDetails run from 0
        /// to nCodecs - 1.
        /// </summary>
        public Int32 nCodecs;
        public String format_name;
        public String title;
        public String author;
        public String copyright;
        public String comment;
        public String album;
        public Int32 start_time;
        public Int32 duration;
        public Int32 bit_rate;
        public long file_size;


        public Int32 makerCode;
        public Int32 modelCode;

        public Int64 datetime;
    }

    public class CodecDetailsClass
    {
        public String name;
        public Int32 codec_id;
        public String codec_id_name;
        public Int32 codec_type;
        public String codec_type_name;


        public Int32 width;
        public Int32 height;

        // Audio info
        public Int32 channels;
        public Int32 sample_rate;

        public Int32 bit_rate;

        public Int32 aspect_ratio_width;
        public Int32 aspect_ratio_height;

        public Int32 delay;
        /// <summary>
        /// Frame rate times 1000, truncated toward zero by getCodecDetails.
        /// </summary>
        public Int32 fps1000;

        public Int32 start_time;
        public Int32 duration;
        public Int32 nFrames;        // number of frames in stream
    }

    /// <summary>
    /// Has no fields, so it keeps no settings per instance; each setter passes its arguments
    /// unchanged to a Module1 function.
    /// </summary>
    public class ASFMuxer
    {
        public void SetDeinterlaceType(int n)
        {
            Module1.dllAsfSetDeinterlaceType(n);
        }

        public void SetTopFrameFirst([MarshalAs(UnmanagedType.U1)] Boolean b)
        {
            Module1.dllAsfSetTopFrameFirst(b);
        }

        public void SetDisplaySize(int width, int height)
        {
            Module1.dllAsfSetDisplaySize(width, height);
        }

        public void SetQuality(int complexity, int qp, int maxKeyFrameDist, int numBFrames)
        {
            Module1.dllAsfSetQuality(complexity, qp, maxKeyFrameDist, numBFrames);
        }

        public void SetVideoType(int videoType)
        {
            Module1.dllAsfSetVideoType(videoType);
        }
    }

    public class Decoder 
    {
        // Layout of the codec entries inside the native video info block.
        private const int CodecInfoOffset = 40;
        /// <summary>
        /// Distance between codec entries: entry i starts at 40 + i * 576 bytes, so entry 1 starts
        /// at byte 616.
        /// </summary>
        private const int CodecInfoSize = 576;

        public static void conversionInit()
        {
            Module1._conversionInit();
        }

        public static void conversionCleanup()
        {
            Module1._conversionCleanup();
        }

        public static void setDemoCutoff(Int32 nCutoffMS)
        {
            // The cast to uint reinterprets the bits, so a negative cutoff such as -1 arrives as
            // 4294967295.
            Module1.setDemoCutoffSize((uint) nCutoffMS);
        }

        public static void setMaxFilesToProcess(Int32 nMax)
        {
            Module1._setMaxFramesToProcess(nMax);
        }

        public static void setFileSize(Int64 nSize)
        {
            Module1._setFileSize(nSize);
        }

        public static unsafe FormatDetailsClass getFormatDetails(IntPtr ptr)
        {
            // Stays null only if creating the holder throws; an exception after that returns a
            // partly filled object.
            FormatDetailsClass x = null;

            VDVideoInfo* ptrInfo = (VDVideoInfo *) ptr;

            try
            {
                x = new FormatDetailsClass();
                
                x.bit_rate = Module1.getBitRate(ptrInfo);

                x.duration = (Int32 )Module1.getDuration(ptrInfo);

                // Based on how the struct is actually layed out.
                byte* raw = (byte*)ptrInfo;
                // The header runs from the count at byte 0, through the 64-bit size at 16, maker
                // and model at 24 and 28, to the 64-bit datetime at 32, which ends exactly where
                // the codec entries begin at 40.
                x.file_size = *(Int64*)(raw + 16);
                x.nCodecs = *(Int32*)raw;
                // Start time is always reported as zero instead of being read from the block.
                x.start_time = 0;

                x.makerCode = *(Int32*)(raw + 24);
                x.modelCode = *(Int32*)(raw + 28);
                x.datetime = *(Int64*)(raw + 32);
            }
            catch (Exception exc)
            {
                Logger.log("Exception getFormatDetails(): " + exc.ToString() + "\n");
            }

            return x;
        }

        public static unsafe CodecDetailsClass getCodecDetails(IntPtr ptr, int i)
        {
            CodecDetailsClass x = null;

            try
            {
                VDVideoInfo* ptrInfo = (VDVideoInfo *)ptr;

                x = new CodecDetailsClass();
                // Nothing here checks i against nCodecs; the offset math alone picks the entry.
                VDCodecInfo* ptrCodec = (VDCodecInfo *)((byte *)ptrInfo + CodecInfoOffset + i * CodecInfoSize);
                byte* raw = (byte*)ptrCodec;

                {
                    
                    sbyte* a = (sbyte*)ptrCodec;
                    // Both names are null-terminated byte strings: the id name at the entry's
                    // start and the type name 255 bytes into it.
                    sbyte* b = (sbyte*)(raw + 255);

                    x.codec_id_name = new String(a);
                    x.codec_type_name = new String(b);
                }

                x.bit_rate = *(Int32*)(raw + 528);
                x.duration = *(Int32*)(raw + 532);
                x.nFrames = *(Int32*)(raw + 536);
                x.height = *(Int32*)(raw + 524);
                x.width = *(Int32*)(raw + 520);

                x.aspect_ratio_width = *(Int32*)(raw + 556);
                x.aspect_ratio_height = *(Int32*)(raw + 560);

                // The frame rate is stored as a double at entry offset 544; for example, 12.5
                // becomes 12500.
                x.fps1000 = (Int32)(*(double*)(raw + 544) * 1000);
            }
            catch (Exception exc)
            {
                Logger.log("Exception getCodecDetails(): " + exc.ToString() + "\n");
            }
             return x;
        }

        /// <summary>
        /// Changes the block in place and returns the same pointer. Byte 584 is 40 + 544, the frame
        /// rate double of codec entry 0, so a later getCodecDetails(ptr, 0) reports the new 23.98
        /// value. Byte 592 is offset 552 of entry 0, a field the readers here do not read.
        /// </summary>
        public static unsafe IntPtr convertFormatContext24p(IntPtr info)
        {
            VDVideoInfo* p = (VDVideoInfo *)info;
            *(double*)((byte*)p + 584) = 23.98;
            *((byte*)p + 592) = 0;

            return new IntPtr(p);
        }

        public static unsafe void freeFormatContext(IntPtr p)
        {
            // After this call, the same IntPtr must not be passed to the readers above.
            Module1._freeFormatContext((void *)p);
        }

        public static unsafe String getMakerName(Int32 makerCode)
        {
            // The returned pointer is read as bytes up to the first zero.
            return new String(Module1.getMakerName((uint)makerCode));
        }
    
        public static unsafe String getModelName(Int32 makerCode, Int32 modelCode)
        {
            return new String(Module1.getModelName((uint)makerCode, (uint)modelCode));
        }

        public static Int32 getModelPulldown(Int32 makerCode, Int32 modelCode)
        {
            // Both codes are reinterpreted as uint, like in getModelName.
            return Module1.getModelPulldown((uint)makerCode, (uint)modelCode);
        }


        public static unsafe String getDateTimeLongString(long datetime)
        {
            // The long-to-ulong cast keeps the same 64 bits, so the stored datetime value passes
            // through unchanged.
            return new String(Module1.getDateTimeLongString((ulong)datetime));
        }

        public static unsafe String getDateTimeShortString(long datetime)
        {
            return new String(Module1.getDateTimeShortString((ulong)datetime));
        }

        public static void setPulldownPattern(int pattern)
        {
            Module1.setGlobalPulldownPattern(pattern);
        }
    }

    public class Logger
    {
        public static unsafe void log(String txt)
        {
            sbyte* p, o;
            Int32 len = txt.Length;
            // Allocates one byte per UTF-16 character plus one for the terminator.
            o = (sbyte *)Module1.@new((UInt32)(len + 1));
            p = Module1.String2CharPtr(txt, o);
            Module1.internal_log(p);
            // Frees the pointer String2CharPtr returned, after internal_log has used it.
            Module1.delete((void*)p);
        }

        public static unsafe String getLog()
        {
            return new String(Module1.get_log_raw());
        }

        public static void clearLog()
        {
            Module1.clear_log();
        }

        public static void endFileLogging()
        {
            Module1.end_file_logging();
        }

        public static void doAbort()
        {
            Module1.doabort();
        }

        public static double getPercentage()
        {
            return Module1._getPercentage();
        }

        public static void resetPercentage()
        {
            Module1._resetPercentage();
        }


    }


    public class FFMpeg
    {
        /// <summary>
        /// Set by open and used by close and getError; it is 0 before open is called.
        /// </summary>
        Int32 handle;

        public Int32 open()
        {
            handle = Module1.ffmpegOpen();
            return handle;
        }

        public void close()
        {
            Module1.ffmpegClose(handle);
        }

        public unsafe String getError()
        {
            return new string(Module1.ffmpegGetError(handle));
        }
    }
}
