using System;
using System.IO;

namespace CALLAREL.NetCdf.Models.Extraction
{
    public class RawFile
    {
        public DateTime Timestamp { get; }
        public string FilePath { get; }
        public string FileName => Path.GetFileName(FilePath);

        //this is somewhat buggy, but if a file comes in the format of 'CONFIG_1\init_config_for_finished.dat'
        //then it will return CONFIG_1, which is useful to get the Configuration that a file is declared to originate from.
        public string ParentName => Directory.GetParent(FilePath).Name;
        /// <summary>
        /// Combines the parent folder and the file name with a backslash, as in
        /// "CONFIG_1\init_config_for_finished.dat".
        /// </summary>
        public string EntryName => ParentName + "\\" + FileName;
        
        /// <summary>
        /// The timestamp is stored as given; the parsers pass UTC values, and filePath is not
        /// checked for null here.
        /// </summary>
        public RawFile(DateTime timestamp, string filePath)
        {
            Timestamp = timestamp;
            FilePath = filePath;
        }
    }
}
