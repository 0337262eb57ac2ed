/*
 * Appends each custom message to a new UTC-timestamped file that is created on every Open, keeping
 * XML and JSON files well formed after each write. For XML or JSON paths, Open writes a closing
 * trailer; Send cuts that trailer off the end of the stream, writes the message and writes the
 * trailer back. The path's extension, fixed in the constructor from the packaging format, decides
 * which trailer is used. A failed write schedules a reopen, which starts a fresh file.
 */
using static CALLAREL.TemplateManagerModel.ViewModels.CustomMessageViewModel;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace CALLAREL.DataDisseminator.CustomMessages.Outputs
{
    public class FileOutput : BaseOutput
    {
        #region Fields

        private StreamWriter _fileStream;
        /// <summary>
        /// True once a message has been written to the current JSON file. It decides whether a
        /// comma goes before the next element, and Open resets it.
        /// </summary>
        private bool _jsonHasItems;

        #endregion Fields

        #region Properties

        public FileCustomMessageOutput OutputRef { get; private set; }

        #endregion Properties

        #region Constructors

        public FileOutput(Guid cmID, PackagingFormats outputFormat, FileCustomMessageOutput outputRef) : base(cmID)
        {
            OutputRef = outputRef;
            string fileExt = "";
            switch (outputFormat)
            {
                case PackagingFormats.Exact:
                    break;
                case PackagingFormats.CommaDelimited:
                    fileExt = "csv";
                    break;
                case PackagingFormats.TabDelimited:
                    break;
                case PackagingFormats.JSON:
                    fileExt = "json";
                    break;
                case PackagingFormats.XML:
                    fileExt = "xml";
                    break;
                default:
                    break;
            }

            // The extension is added to the shared OutputRef.FilePath itself and compared
            // case-insensitively. With the CSV format, "log" becomes "log.csv" while "log.CSV" is
            // left alone.
            if (!OutputRef.FilePath.EndsWith("." + fileExt, StringComparison.CurrentCultureIgnoreCase))
                OutputRef.FilePath = $"{OutputRef.FilePath}.{fileExt}";
        }


        #endregion Constructors

        #region Methods

        public override void Open()
        {
            try
            {
                // Releases any writer from an earlier Open, so reopening never leaves a previous
                // file handle open.
                Close();

                //Always open a new timestamped file.
                var tmp_path = Path.Combine(Path.GetDirectoryName(OutputRef.FilePath), $"{DateTime.UtcNow.ToString("yyyyMMddHHmmssfffZ")}_{Path.GetFileName(OutputRef.FilePath)}");
                // Rejects timestamped paths that start with this system folder prefix. The throw
                // lands in the catch below, so the output stays closed.
                if (tmp_path.StartsWith(@"C:\Windows"))
                    throw new ArgumentException("Invalid path, cannot write to a protected directory");

                if (!Directory.Exists(Path.GetDirectoryName(tmp_path)))
                    Directory.CreateDirectory(Path.GetDirectoryName(tmp_path));

                _fileStream = new StreamWriter(Path.Combine(Path.GetDirectoryName(OutputRef.FilePath), $"{DateTime.UtcNow.ToString("yyyyMMddHHmmssfffZ")}_{Path.GetFileName(OutputRef.FilePath)}"), false, Encoding.UTF8);

                // AutoFlush is required because Send trims by BaseStream.Length, which would not
                // count characters still buffered in the writer.
                _fileStream.AutoFlush = true;

                if (OutputRef.FilePath.EndsWith("xml", StringComparison.CurrentCultureIgnoreCase))//XML
                {
                    // Send trims CRLF plus the closing tag. After two messages the file reads: the
                    // opening tag, CRLF, the two messages back to back, CRLF, then the closing
                    // tag.
                    _fileStream.Write("<CALLARELCustomMessages>\r\n\r\n</CALLARELCustomMessages>");
                }
                else if (OutputRef.FilePath.EndsWith("json", StringComparison.CurrentCultureIgnoreCase))//JSON
                {
                    // The JSON skeleton is "[", CRLF, "]". Each append removes the last
                    // 3 characters (CRLF plus "]") and writes "," (except before the first
                    // message) plus the message plus CRLF plus "]".
                    _fileStream.Write("[\r\n]");
                    _jsonHasItems = false;
                }

                IsOpen = true;

            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening file output: {0}", OutputRef.FilePath);
                // Close nulls the writer and clears IsOpen, so Send ignores messages until a later
                // Open succeeds.
                Close();
            }
        }


        public override void Close()
        {
            try
            {
                if (_fileStream != null)
                {
                    _fileStream.Flush();
                    _fileStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error closing file output");
            }
            finally
            {
                _fileStream = null;
            }
            IsOpen = false;
        }

        public override void Send(string msg, bool? isDirty = null)
        {
            if (IsOpen)
            {
                try
                {
                    //append
                    var trim = "";
                    if (OutputRef.FilePath.EndsWith("xml", StringComparison.CurrentCultureIgnoreCase))//XML
                    {
                        trim = "\r\n</CALLARELCustomMessages>";
                    }
                    else if (OutputRef.FilePath.EndsWith("json", StringComparison.CurrentCultureIgnoreCase))//JSON
                    {
                        trim = "\r\n]";
                    }

                    //remove the closing trailer.
                    _fileStream.BaseStream.SetLength(_fileStream.BaseStream.Length - trim.Length);

                    if (OutputRef.FilePath.EndsWith("json", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (_jsonHasItems)
                            _fileStream.Write(",");
                        _jsonHasItems = true;
                    }

                    _fileStream.Write(msg);
                    _fileStream.Write(trim);

                    base.Send(msg, isDirty);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error writing message to file output: {0}, attempting to reopen ", OutputRef.FilePath);
                    // The failed message is not retried and base.Send is skipped for it. After 750
                    // ms, Open starts a new timestamped file; IsOpen is left as it was until then.
                    Task.Run(async () =>
                    {
                        await Task.Delay(750);
                        Open();
                    });
                }
            }
        }

        #endregion Methods
    }
}
