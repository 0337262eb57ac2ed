namespace CALLAREL.NetCdf.Models.Extraction
{
    /// <summary>
    /// Represents a type that can parse a raw_file file to determine its <see cref="RawFile.Timestamp"/> and <see cref="RawFile.FilePath"/>
    /// </summary>
    /// <seealso cref="RawFile"/>
    /// <seealso cref="RawFileParser_0"/>
    public interface IRawFileParser
    {
        /// <summary>
        /// Attempt to parse the given <paramref name="filePath"/> into a <see cref="RawFile"/> according to the parsing technique of the implementing class
        /// </summary>
        /// <param name="filePath">The path to the funcy little raw file</param>
        /// <param name="file">The parameter to out too.  Null if the raw file fails to parse</param>
        /// <returns>True if the parsing method succeeds, else false</returns>
        bool TryParse(string filePath, out RawFile file);
    }
}
