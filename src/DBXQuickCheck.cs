using System;
using System.IO;

namespace DBXToPSTConvertor
{
    /// <summary>
    /// Fast DBX quick check: validate header and file health, estimate message count, and estimate load/conversion time.
    /// Does not load all messages or email bodies.
    /// </summary>
    internal static class DBXQuickCheck
    {
        private const int DBX_MAGIC = unchecked((int)0xFE12ADCF);
        private const int DBX_MAGIC_ALT = unchecked((int)0xFE12ADCF);

        /// <summary>Estimated messages per second for load+list. Rough benchmark.</summary>
        public const double DefaultMessagesPerSecond = 5000.0;

        /// <summary>Estimated messages per second for full pipeline (load → convert → PST). Rough benchmark.</summary>
        public const double TotalPipelineMessagesPerSecond = 350.0;

        /// <summary>
        /// Quick validation: open file, read 512-byte header, check DBX magic. Does not load full file.
        /// </summary>
        public static bool QuickValidateDBX(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return false;
            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 8192))
                {
                    // Files shorter than one 512-byte header cannot carry a signature, so they are
                    // rejected before any read.
                    if (fs.Length < 512)
                        return false;
                    byte[] header = new byte[512];
                    int read = fs.Read(header, 0, 512);
                    if (read < 512)
                        return false;
                    int signature = BitConverter.ToInt32(header, 0);
                    return (signature == DBX_MAGIC || signature == DBX_MAGIC_ALT);
                }
            }
            catch
            {
                // Any I/O or access failure is reported the same as a bad signature.
                return false;
            }
        }

        /// <summary>
        /// Estimate message count from file size, assuming about 20,000 bytes per message.
        /// </summary>
        public static long EstimateMessageCount(string filePath)
        {
            try
            {
                long length = new FileInfo(filePath).Length;
                if (length <= 0)
                    return 0;
                // Integer division truncates, so a 59,999-byte file gives 2 and any file under
                // 20,000 bytes gives 0.
                return Math.Max(0, length / 20000L);
            }
            catch
            {
                // A missing, unreadable or null path counts as zero messages and does not throw.
                return 0;
            }
        }

        /// <summary>
        /// Format file size as B, KB, MB, or GB.
        /// </summary>
        public static string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
                return bytes + " B";
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString("0.0") + " KB";
            // The long suffix keeps 1024^3 out of int arithmetic; larger sizes fall through to GB.
            if (bytes < 1024L * 1024 * 1024)
                return (bytes / (1024.0 * 1024)).ToString("0.0") + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("0.0") + " GB";
        }

        /// <summary>
        /// Format duration in seconds as human-readable (e.g. "45s", "2m", "2m 30s").
        /// </summary>
        public static string FormatEstimatedTime(double totalSeconds)
        {
            // Negative, NaN and infinite inputs give an empty string so callers can show nothing,
            // not a bogus time.
            if (totalSeconds < 0 || double.IsNaN(totalSeconds) || double.IsInfinity(totalSeconds))
                return "";
            // Rounding happens before the minute split, so 59.6 seconds shows as "1m" and not
            // "60s".
            int sec = (int)Math.Round(totalSeconds);
            if (sec < 60)
                return sec + "s";
            int min = sec / 60;
            int s = sec % 60;
            if (s == 0)
                return min + "m";
            return min + "m " + s + "s";
        }

        /// <summary>
        /// Estimate load+list time in seconds for given message count (uses DefaultMessagesPerSecond).
        /// </summary>
        public static double EstimateLoadTimeSeconds(int messageCount)
        {
            if (messageCount <= 0)
                return 0;
            // For example, 10,000 messages at 5000 per second gives 2.0 seconds.
            return messageCount / DefaultMessagesPerSecond;
        }

        /// <summary>
        /// Estimate full pipeline time in seconds (load → convert → PST) for given message count.
        /// </summary>
        public static double EstimateTotalTimeSeconds(int messageCount)
        {
            if (messageCount <= 0)
                return 0;
            // For example, 7,000 messages at 350 per second gives 20 seconds, shown as "20s".
            return messageCount / TotalPipelineMessagesPerSecond;
        }

        /// <summary>
        /// Result of fast structure scan without full load.
        /// </summary>
        public sealed class FastScanResult
        {
            public bool Valid { get; set; }
            public bool IndexOk { get; set; }
            public bool NeedsRecoveryScan { get; set; }
            public string HealthMessage { get; set; }
            public long FileSize { get; set; }
        }

        /// <summary>
        /// Fast structure scan without full load. Reads header, checks magic, checks the index; recommends recovery scan if index invalid.
        /// </summary>
        public static FastScanResult FastStructureScan(string filePath)
        {
            var result = new FastScanResult();
            // Only HealthMessage is set on this path; Valid, IndexOk and FileSize keep their
            // defaults.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                result.HealthMessage = "File not found.";
                return result;
            }
            try
            {
                result.FileSize = new FileInfo(filePath).Length;
                if (result.FileSize < 512)
                {
                    result.HealthMessage = "File too small.";
                    return result;
                }
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 8192))
                {
                    // The buffer is capped at 4096 bytes and at the file length, but only the
                    // first 512 bytes are required below; reads that return fewer bytes are
                    // reported as an unreadable header.
                    byte[] header = new byte[Math.Min(4096, result.FileSize)];
                    int read = fs.Read(header, 0, header.Length);
                    if (read < 512)
                    {
                        result.HealthMessage = "Could not read header.";
                        return result;
                    }
                    int signature = BitConverter.ToInt32(header, 0);
                    if (signature != DBX_MAGIC && signature != DBX_MAGIC_ALT)
                    {
                        result.HealthMessage = "Not a valid DBX file (bad magic).";
                        return result;
                    }
                    result.Valid = true;
                    // Both header words are read as unsigned 32-bit values and widened to long, so
                    // a pointer with the high bit set is never negative and is rejected by the
                    // length check that follows.
                    long indexPtr = BitConverter.ToUInt32(header, 228);
                    long fallbackIndexPtr = BitConverter.ToUInt32(header, 196);
                    // The pointer at 228 wins whenever it is nonzero; the word at 196 is used only
                    // as a fallback, and the header is judged missing an index only when both are
                    // zero.
                    long chainStart = indexPtr != 0 ? indexPtr : fallbackIndexPtr;
                    if (chainStart == 0)
                    {
                        result.IndexOk = false;
                        result.NeedsRecoveryScan = true;
                        result.HealthMessage = "Index missing. Recovery scan required.";
                        return result;
                    }
                    if (chainStart >= result.FileSize)
                    {
                        result.IndexOk = false;
                        result.NeedsRecoveryScan = true;
                        result.HealthMessage = "Index pointer invalid. DBX may be damaged.";
                        return result;
                    }
                    // The block is checked only when a full 24 bytes fit before end of file; a
                    // pointer closer than 24 bytes to the end skips the check and falls through to
                    // "Index OK".
                    if (read >= 24 && chainStart + 24 <= result.FileSize)
                    {
                        fs.Seek(chainStart, SeekOrigin.Begin);
                        byte[] block = new byte[24];
                        int r = fs.Read(block, 0, 24);
                        if (r >= 24)
                        {
                            long self = BitConverter.ToUInt32(block, 0);
                            int ind = BitConverter.ToInt32(block, 4);
                            // A sound chain block stores its own file offset in its first word and
                            // zero in its second; any other pair marks the index as damaged.
                            if (self != chainStart || ind != 0)
                            {
                                result.IndexOk = false;
                                result.NeedsRecoveryScan = true;
                                result.HealthMessage = "Index structure invalid. Recovery scan recommended.";
                                return result;
                            }
                        }
                    }
                    result.IndexOk = true;
                    result.HealthMessage = "Index OK. File health: Good.";
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Valid is cleared here because an exception after the magic check could otherwise
                // leave it true beside an error message.
                result.Valid = false;
                result.HealthMessage = "Error: " + (ex.Message ?? "Unknown");
                return result;
            }
        }
    }
}
