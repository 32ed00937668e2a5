/*
 * Unit tests for DBXQuickCheck build small DBX-like files in a temp folder and check the signature
 * validation, the structure scan, the message-count and time estimates, and the time and size
 * formatters. WriteDbx is the shared builder: each test picks a size and the few 32-bit words the
 * checks read, and every other byte stays zero. xUnit creates a new instance for each test, so the
 * constructor creates a fresh folder first and Dispose deletes it with all written files.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace DBXToPSTConvertor.Tests
{
    public sealed class DBXQuickCheckTests : IDisposable
    {
        /// <summary>
        /// Signature the checks expect in the first four bytes. Tests that need a bad file pass any
        /// other value.
        /// </summary>
        private const uint Magic = 0xFE12ADCF;
        /// <summary>
        /// Each instance gets its own GUID-named folder, so files written by different tests land
        /// in different folders.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "dbxquickcheck-" + Guid.NewGuid().ToString("N"));

        public DBXQuickCheckTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>Writes a DBX-like file: signature at 0, header words at 228 and 196, one block word.</summary>
        private string WriteDbx(int size, uint magic = Magic, uint at228 = 0, uint at196 = 0, int blockAt = 0, uint blockSelf = 0)
        {
            // The buffer starts all zero, so any header word a test does not set reads as zero,
            // which the scan treats as no index pointer.
            byte[] data = new byte[size];
            BitConverter.GetBytes(magic).CopyTo(data, 0);
            BitConverter.GetBytes(at228).CopyTo(data, 228);
            BitConverter.GetBytes(at196).CopyTo(data, 196);
            // A block word is written only for a positive offset, so offset 0 means no block and
            // cannot overwrite the signature.
            if (blockAt > 0)
                BitConverter.GetBytes(blockSelf).CopyTo(data, blockAt);
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".dbx");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void QuickValidateDBX_AcceptsSignatureInHeader()
        {
            Assert.True(DBXQuickCheck.QuickValidateDBX(WriteDbx(512)));
        }

        [Theory]
        [InlineData("short")]
        [InlineData("bad signature")]
        [InlineData("missing")]
        [InlineData("")]
        [InlineData(null)]
        public void QuickValidateDBX_Rejects(string kind)
        {
            // Null and empty input fall through the default arm and are passed to the validator
            // unchanged.
            string path = kind switch
            {
                "short" => WriteDbx(511),
                "bad signature" => WriteDbx(512, 0x12345678),
                "missing" => Path.Combine(dir, "missing.dbx"),
                _ => kind,
            };
            Assert.False(DBXQuickCheck.QuickValidateDBX(path));
        }

        [Fact]
        public void FastStructureScan_SoundFile_IsHealthy()
        {
            // The index pointer at 228 is 600 and the word at offset 600 also holds 600, a
            // self-reference the scan accepts as a sound index block.
            var result = DBXQuickCheck.FastStructureScan(WriteDbx(1024, at228: 600, blockAt: 600, blockSelf: 600));
            Assert.True(result.Valid);
            Assert.True(result.IndexOk);
            Assert.False(result.NeedsRecoveryScan);
            Assert.Equal("Index OK. File health: Good.", result.HealthMessage);
            Assert.Equal(1024, result.FileSize);
        }

        [Fact]
        public void FastStructureScan_MissingFile_ReportsNotFound()
        {
            var result = DBXQuickCheck.FastStructureScan(Path.Combine(dir, "missing.dbx"));
            Assert.False(result.Valid);
            Assert.Equal("File not found.", result.HealthMessage);
        }

        /// <summary>
        /// Each row gives the file to build, then the expected Valid, IndexOk, NeedsRecoveryScan
        /// and message. 511 bytes is one short of the 512 the validator accepts, and a block word
        /// of 601 at offset 600 fails because it does not match its own offset.
        /// </summary>
        [Theory]
        [InlineData(511, Magic, 0u, 0u, 0, 0u, false, false, false, "File too small.")]
        [InlineData(1024, 0x12345678u, 600u, 0u, 600, 600u, false, false, false, "Not a valid DBX file (bad magic).")]
        [InlineData(1024, Magic, 0u, 0u, 0, 0u, true, false, true, "Index missing. Recovery scan required.")]
        // A pointer with the high bit set is read unsigned, so it lies past the end of the file.
        [InlineData(1024, Magic, 0x80000000u, 0u, 0, 0u, true, false, true, "Index pointer invalid. DBX may be damaged.")]
        [InlineData(1024, Magic, 600u, 0u, 600, 601u, true, false, true, "Index structure invalid. Recovery scan recommended.")]
        // The word at 196 is the fallback when the pointer at 228 is zero.
        [InlineData(1024, Magic, 0u, 600u, 600, 600u, true, true, false, "Index OK. File health: Good.")]
        // The pointer at 228 wins over a nonzero word at 196 that points at no sound block.
        [InlineData(1024, Magic, 600u, 700u, 600, 600u, true, true, false, "Index OK. File health: Good.")]
        public void FastStructureScan_ReportsEachOutcome(int size, uint magic, uint at228, uint at196, int blockAt, uint blockSelf,
            bool valid, bool indexOk, bool needsRecoveryScan, string message)
        {
            var result = DBXQuickCheck.FastStructureScan(WriteDbx(size, magic, at228, at196, blockAt, blockSelf));
            Assert.Equal(valid, result.Valid);
            Assert.Equal(indexOk, result.IndexOk);
            Assert.Equal(needsRecoveryScan, result.NeedsRecoveryScan);
            Assert.Equal(message, result.HealthMessage);
            // FileSize reports the length on disk in every outcome, even for a file rejected as
            // too small or with a bad signature.
            Assert.Equal(size, result.FileSize);
        }

        [Fact]
        public void EstimateMessageCount_TruncatesSizeOver20000AndIsZeroForMissingFile()
        {
            // 59999 / 20000 is 2.99995, which the estimate truncates to 2. A missing file yields 0
            // rather than an exception.
            Assert.Equal(2, DBXQuickCheck.EstimateMessageCount(WriteDbx(59999)));
            Assert.Equal(0, DBXQuickCheck.EstimateMessageCount(Path.Combine(dir, "missing.dbx")));
        }

        [Fact]
        public void TimeEstimates_UseTheirRates()
        {
            // 10000 messages take 2.0 seconds to load, which is 5000 per second. The total
            // estimate for 7000 messages must round to 20 seconds.
            Assert.Equal(2.0, DBXQuickCheck.EstimateLoadTimeSeconds(10000));
            Assert.Equal("20s", DBXQuickCheck.FormatEstimatedTime(DBXQuickCheck.EstimateTotalTimeSeconds(7000)));
        }

        [Fact]
        public void TimeEstimates_AreZeroForNegativeCount()
        {
            Assert.Equal(0, DBXQuickCheck.EstimateLoadTimeSeconds(-1));
            Assert.Equal(0, DBXQuickCheck.EstimateTotalTimeSeconds(-1));
        }

        [Theory]
        [InlineData(59.4, "59s")]
        [InlineData(59.6, "1m")]
        [InlineData(150.0, "2m 30s")]
        [InlineData(-1.0, "")]
        [InlineData(double.NaN, "")]
        [InlineData(double.PositiveInfinity, "")]
        public void FormatEstimatedTime_RoundsBeforeMinuteSplit(double seconds, string expected)
        {
            // 59.6 rounds to 60 before minutes are split off, giving 1m with no seconds part.
            // Negative, NaN and infinite input all give an empty string.
            Assert.Equal(expected, DBXQuickCheck.FormatEstimatedTime(seconds));
        }

        /// <summary>
        /// 1023 bytes stay in B without decimals, and each power of 1024 moves to the next unit
        /// with one decimal place.
        /// </summary>
        [Theory]
        [InlineData(1023L, "1023 B")]
        [InlineData(1024L, "1.0 KB")]
        [InlineData(1048576L, "1.0 MB")]
        [InlineData(1073741824L, "1.0 GB")]
        public void FormatFileSize_SwitchesUnitAtEach1024(long bytes, string expected)
        {
            // The size is formatted with the current culture, so its decimal separator is read back as '.'.
            string separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            Assert.Equal(expected, DBXQuickCheck.FormatFileSize(bytes).Replace(separator, "."));
        }
    }
}
