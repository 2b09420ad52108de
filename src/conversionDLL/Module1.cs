/*
 * Holds, as static fields, the settings, progress and abort flag of a conversion, along with an
 * in-memory and file log, a maker/model lookup table, recording-date formatting and a table of
 * ffmpeg session errors. The setter methods only store their arguments in the matching fields.
 * Every method returning sbyte* goes through Text, which frees the previous native string, so a
 * caller must copy each result before the next such call. _conversionInit opens the log file and
 * resets progress and abort, and _conversionCleanup closes the file, while the in-memory log lasts
 * until clear_log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

/* The functions that the conversion library's cpp file exports, written in C#.
 * The conversion engine reads the settings, advances percentage and checks abort. */
namespace conversionDLL
{
    public static unsafe class Module1
    {
        public static Int32 asfDeinterlaceType, asfDisplayWidth, asfDisplayHeight, asfVideoType;
        public static Int32 asfComplexity, asfQP, asfMaxKeyFrameDist, asfNumBFrames;
        public static Boolean asfTopFrameFirst;
        public static uint demoCutoffMS;
        public static Int32 maxFramesToProcess, pulldownPattern;
        public static Int64 fileSize;

        public static double percentage;
        public static Boolean abort;

        // Error text of each open ffmpeg session, by handle.
        public static Dictionary<Int32, String> ffmpegErrors = new Dictionary<Int32, String>();
        /// <summary>
        /// Last handle given out; it starts at 0, so the first handle is 1, and closed handles are
        /// not handed out again.
        /// </summary>
        private static Int32 lastHandle;

        private static StringBuilder log = new StringBuilder();
        private static StreamWriter logFile;
        /// <summary>
        /// Native buffer of the last string Text returned; it is IntPtr.Zero until first use, which
        /// FreeHGlobal accepts.
        /// </summary>
        private static IntPtr text;

        // (maker, model, name, pulldown): pulldown 0 is none, 1 is 2:3 pulldown (24p carried in 60i).
        private static readonly (uint maker, uint model, String name, Int32 pulldown)[] models =
        {
            (0x0103, 0x0300, "HDC-SD1", 0), (0x0103, 0x0311, "HDC-SD9", 0),
            (0x1011, 0x2001, "HG20", 1), (0x1011, 0x3002, "HF200", 1),
            (0x1011, 0x3003, "HF S100", 1), (0x1011, 0x3101, "HF M31", 1),
            (0x1011, 0x3102, "HF S20", 1), (0x1104, 0x8621, "GZ-HM1", 0),
        };

        // Native copy of s, valid until the next call that returns text.
        private static sbyte* Text(String s)
        {
            // Frees the previous result first, so only one returned string is alive at a time.
            Marshal.FreeHGlobal(text);
            text = Marshal.StringToHGlobalAnsi(s);
            return (sbyte*)text;
        }

        public static void _conversionInit()
        {
            // Closes a log file left open by an earlier init before opening a new writer; the file
            // is appended to, and AutoFlush puts each write on disk at once.
            end_file_logging();
            logFile = new StreamWriter("conversion.log", true) { AutoFlush = true };
            percentage = 0;
            abort = false;
        }

        public static void _conversionCleanup()
        {
            end_file_logging();
        }

        public static void internal_log(sbyte* p)
        {
            // One byte a character, as String2CharPtr writes it.
            String s = Encoding.Latin1.GetString(MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)p));
            log.Append(s);
            // The file write is skipped once end_file_logging has run, while the in-memory log
            // keeps growing either way.
            logFile?.Write(s);
        }

        public static sbyte* get_log_raw()
        {
            return Text(log.ToString());
        }

        public static void clear_log()
        {
            log.Clear();
        }

        public static void end_file_logging()
        {
            logFile?.Dispose();
            logFile = null;
        }

        public static void doabort()
        {
            abort = true;
        }

        public static double _getPercentage()
        {
            return percentage;
        }

        public static void _resetPercentage()
        {
            percentage = 0;
        }

        public static void* @new(UInt32 n)
        {
            return (void*)Marshal.AllocHGlobal((int)n);
        }

        public static void delete(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        public static sbyte* String2CharPtr(String s, sbyte* o)
        {
            // Copies one byte per character by truncating each char, so characters above 0xFF lose
            // their high byte; the buffer needs s.Length + 1 bytes for the terminator.
            for (int i = 0; i < s.Length; i++)
                o[i] = (sbyte)s[i];
            o[s.Length] = 0;
            return o;
        }

        public static Int32 getBitRate(VDVideoInfo* p)
        {
            return p->bit_rate;
        }

        public static Int64 getDuration(VDVideoInfo* p)
        {
            return p->duration;
        }

        public static void _freeFormatContext(void* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        public static sbyte* getMakerName(uint maker)
        {
            // Unlisted codes such as 0x9999 fall to the default arm and give "Unknown".
            return Text(maker switch
            {
                0x0103 => "Panasonic", 0x0108 => "Sony", 0x1011 => "Canon", 0x1104 => "JVC", _ => "Unknown"
            });
        }

        public static sbyte* getModelName(uint maker, uint model)
        {
            // Array.Find returns a default tuple when no row matches, and its name is null, so the
            // ?? turns a miss into "Unknown".
            return Text(Array.Find(models, m => m.maker == maker && m.model == model).name ?? "Unknown");
        }

        public static Int32 getModelPulldown(uint maker, uint model)
        {
            // On a miss the default tuple gives pulldown 0, the same value as a listed model
            // without pulldown.
            return Array.Find(models, m => m.maker == maker && m.model == model).pulldown;
        }

        // The BCD digits read as hex, the time zone left out: "2008-07-14 13:45:10".
        private static String DateTimeString(ulong datetime)
        {
            // X16 pads to 16 hex digits: 0x0020080714134510 becomes "0020080714134510", the
            // leading .. drops "00", and the groups give 2008, 07, 14, 13, 45 and 10.
            return Regex.Replace(datetime.ToString("X16"), "..(....)(..)(..)(..)(..)(..)", "$1-$2-$3 $4:$5:$6");
        }

        public static sbyte* getDateTimeLongString(ulong datetime)
        {
            return Text(DateTimeString(datetime));
        }

        public static sbyte* getDateTimeShortString(ulong datetime)
        {
            // The first ten characters are the date part, for example "2008-07-14".
            return Text(DateTimeString(datetime).Substring(0, 10));
        }

        public static void dllAsfSetDeinterlaceType(int n)
        {
            asfDeinterlaceType = n;
        }

        public static void dllAsfSetTopFrameFirst(Boolean b)
        {
            asfTopFrameFirst = b;
        }

        public static void dllAsfSetDisplaySize(int width, int height)
        {
            asfDisplayWidth = width;
            asfDisplayHeight = height;
        }

        public static void dllAsfSetQuality(int complexity, int qp, int maxKeyFrameDist, int numBFrames)
        {
            asfComplexity = complexity;
            asfQP = qp;
            asfMaxKeyFrameDist = maxKeyFrameDist;
            asfNumBFrames = numBFrames;
        }

        public static void dllAsfSetVideoType(int videoType)
        {
            asfVideoType = videoType;
        }

        public static void setDemoCutoffSize(uint ms)
        {
            demoCutoffMS = ms;
        }

        public static void _setMaxFramesToProcess(int n)
        {
            maxFramesToProcess = n;
        }

        public static void _setFileSize(Int64 n)
        {
            fileSize = n;
        }

        public static void setGlobalPulldownPattern(int pattern)
        {
            pulldownPattern = pattern;
        }

        public static Int32 ffmpegOpen()
        {
            // The pre-increment gives a fresh handle on each call, stored with an empty error
            // text.
            ffmpegErrors[++lastHandle] = "";
            return lastHandle;
        }

        public static void ffmpegClose(Int32 handle)
        {
            ffmpegErrors.Remove(handle);
        }

        public static sbyte* ffmpegGetError(Int32 handle)
        {
            // Closed or never-opened handles find no entry and get "invalid handle".
            return Text(ffmpegErrors.TryGetValue(handle, out String e) ? e : "invalid handle");
        }
    }
}
