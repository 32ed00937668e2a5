/*
 * Prints a quick DBX report for each path on the command line: the structure scan result, a
 * signature check, the file size, an estimated message count, and load and total time estimates
 * built from that count. With no arguments it prints usage and returns 1. Otherwise it returns 0
 * after all paths, whatever their results.
 */
using System;

namespace DBXToPSTConvertor.Examples
{
    /// <summary>
    /// Example: runs the DBX quick check on each file path given on the command line.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: QuickCheck <file.dbx> [<file.dbx> ...]");
                return 1;
            }
            foreach (string path in args)
            {
                // The scan result feeds five of the printed lines. The other calls each take the
                // path separately.
                var scan = DBXQuickCheck.FastStructureScan(path);
                // The time estimates take an int count; the estimate is a long.
                int count = (int)DBXQuickCheck.EstimateMessageCount(path);
                Console.WriteLine(path);
                Console.WriteLine("  Quick validation:    " + DBXQuickCheck.QuickValidateDBX(path));
                Console.WriteLine("  Valid:               " + scan.Valid);
                Console.WriteLine("  IndexOk:             " + scan.IndexOk);
                Console.WriteLine("  NeedsRecoveryScan:   " + scan.NeedsRecoveryScan);
                Console.WriteLine("  Health:              " + scan.HealthMessage);
                Console.WriteLine("  Size:                " + DBXQuickCheck.FormatFileSize(scan.FileSize));
                Console.WriteLine("  Estimated messages:  " + count);
                Console.WriteLine("  Estimated load time: " + DBXQuickCheck.FormatEstimatedTime(DBXQuickCheck.EstimateLoadTimeSeconds(count)));
                Console.WriteLine("  Estimated total:     " + DBXQuickCheck.FormatEstimatedTime(DBXQuickCheck.EstimateTotalTimeSeconds(count)));
            }
            // Exit code 0 does not mean the files are valid, because results are only printed.
            return 0;
        }
    }
}
