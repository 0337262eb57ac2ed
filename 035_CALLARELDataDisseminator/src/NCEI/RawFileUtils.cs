/*
 * Finds the log files under the RAW DATA folder whose parsed timestamps fall in an inclusive
 * range. Both methods search all subdirectories and skip files the format-specific parser rejects.
 * Each returns its primary set first, followed by the TW calc files, and a missing folder gives an
 * empty list.
 */
using CALLAREL.NetCdf.Models.Extraction;
using System;
using System.Collections.Generic;
using System.IO;

namespace CALLAREL.DataDisseminator.NCEI
{
    public static class RawFileUtils
    {
        /// <summary>
        /// The primary set here is every RAW log. The parser comes from the numeric file name
        /// format, so the same files can parse differently under another format setting.
        /// </summary>
        public static List<RawFile> GetRawFilesInRange(string defaultCallarelFolder, DateTime startDate, DateTime endDate, int outputFileNameFormat)
        {
            string rawDataDirectory = Path.Combine(defaultCallarelFolder, "DATA\\RAW DATA");
            var rawfiles = new List<RawFile>();
            if (!Directory.Exists(rawDataDirectory)) { return rawfiles; }

            var parser = RawFileParserFactory.CreateRawFileParser(outputFileNameFormat);
            var rawFiles = Directory.EnumerateFiles(rawDataDirectory, "*.RAW.log", SearchOption.AllDirectories);
            foreach (var file in rawFiles)
            {
                if (parser.TryParse(file, out RawFile rawFile))
                {
                    // Both bounds are inclusive. With the packager's day of midnight to one tick
                    // before the next midnight, a file stamped exactly at midnight goes to that
                    // day only.
                    if (rawFile.Timestamp >= startDate && rawFile.Timestamp <= endDate) { rawfiles.Add(rawFile); }
                }
            }

            var calcFiles = Directory.EnumerateFiles(rawDataDirectory, "*.TW.CALC.log", SearchOption.AllDirectories);

            foreach (var file in calcFiles)
            {
                if (parser.TryParse(file, out RawFile rawFile))
                {
                    if (rawFile.Timestamp >= startDate && rawFile.Timestamp <= endDate) { rawfiles.Add(rawFile); }
                }
            }

            return rawfiles;
        }

        /// <summary>
        /// Same search as GetRawFilesInRange, but the primary set is the CALC logs other than TW
        /// ones, so no file is added twice.
        /// </summary>
        public static List<RawFile> GetCalculatedFilesInRange(string defaultCallarelFolder, DateTime startDate, DateTime endDate, int outputFileNameFormat)
        {
            string rawDataDirectory = Path.Combine(defaultCallarelFolder, "DATA\\RAW DATA");
            var rawfiles = new List<RawFile>();
            if (!Directory.Exists(rawDataDirectory)) { return rawfiles; }

            var parser = RawFileParserFactory.CreateRawFileParser(outputFileNameFormat);
            // "*.CALC.log" also matches "*.TW.CALC.log", so those files are skipped here and
            // added by the second pass.
            var rawFiles = Directory.EnumerateFiles(rawDataDirectory, "*.CALC.log", SearchOption.AllDirectories);

            foreach (var file in rawFiles)
            {
                if (file.EndsWith(".TW.CALC.log", StringComparison.OrdinalIgnoreCase)) { continue; }
                if (parser.TryParse(file, out RawFile rawFile))
                {
                    if (rawFile.Timestamp >= startDate && rawFile.Timestamp <= endDate) { rawfiles.Add(rawFile); }
                }
            }

            var calcFiles = Directory.EnumerateFiles(rawDataDirectory, "*.TW.CALC.log", SearchOption.AllDirectories);

            foreach (var file in calcFiles)
            {
                if (parser.TryParse(file, out RawFile rawFile))
                {
                    if (rawFile.Timestamp >= startDate && rawFile.Timestamp <= endDate) { rawfiles.Add(rawFile); }
                }
            }

            return rawfiles;
        }

    }
}
