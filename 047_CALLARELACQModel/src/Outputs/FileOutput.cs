/*
 * Writes each logged observation as a text line to a per-message-definition log file under the raw
 * data folder. It rolls over to a new file when the UTC date, the definition's name or its log
 * folder changes. Open creates the dictionary of open files keyed by configuration ID. Write finds
 * or creates the file through getOutputFileStream and genOutputStream, which writes a header line
 * to each newly added file. Close and Dispose flush and close the streams, and RefreshFromConfig
 * disposes the files of deleted definitions.
 */
using NLog;
using CALLAREL.AppSettingsRepositories;
using CALLAREL.CFEModel.Interfaces;
using CALLAREL.CFEModel.Models;
using CALLAREL.DataManager.Client;
using CALLAREL.DataManager.Client.Consumer;
using CALLAREL.Exceptions;
using CALLAREL.Parsing.Observations;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace CALLAREL.ACQModel.Outputs
{
    public class FileOutput : IOutput
    {
        #region Variables

        private Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Built once in the constructor as the DefaultCALLARELFolder setting plus DATA\RAW DATA;
        /// genOutputStream creates it on demand and places every file and log subfolder beneath it.
        /// </summary>
        private readonly string _rootDir;
        private IAppSettingsRepository _appSettings;
        /// <summary>
        /// Pairs an open writer with the configuration it was opened for and its UTC creation time,
        /// which getOutputFileStream compares against the current configuration to decide whether
        /// to roll over to a new file.
        /// </summary>
        private class RawFileWrapper : IDisposable
        {
            private Logger _logger = LogManager.GetCurrentClassLogger();

            public IConfigModel ConfigInformation { get; set; }
            public DateTime CreationTime { get; set; }
            public StreamWriter OutputStream { get; set; }

            /// <summary>
            /// Flushes and disposes the writer, logging rather than throwing any error, and clears
            /// OutputStream in the finally block so a second Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    //close and clean up this file
                    if (OutputStream != null)
                    {
                        OutputStream.Flush();
                        OutputStream.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error disposing of output file stream!");
                }
                finally
                {
                    OutputStream = null;
                }
            }
        }

        /// <summary>
        /// One open file per configuration ID, held in a concurrent dictionary so writes on
        /// different threads can add and replace entries; it only exists from Open until Dispose.
        /// </summary>
        private ConcurrentDictionary<Guid, RawFileWrapper> _outputFileStreams;

        #endregion Variables

        public FileOutput(IAppSettingsRepository appSettings)
        {
            _appSettings = appSettings;
            _rootDir = Path.Combine(appSettings.GetApplicationSetting("DefaultCALLARELFolder"), "DATA", "RAW DATA");
        }

        #region IOutput Members

        public bool IsOpen { get; private set; }
        public bool IsLoggingOutput => true;

        public void Open()
        {
            // A new dictionary on each Open, so a reopened output starts with no files and creates
            // them again on the next write.
            _outputFileStreams = new ConcurrentDictionary<Guid, RawFileWrapper>();
            IsOpen = true;
        }

        public void Close()
        {
            // Cleared before the streams are closed so that any Write arriving from now on throws
            // instead of reopening a file.
            IsOpen = false;
            foreach (var pair in _outputFileStreams)
            {
                try
                {
                    var fs = pair.Value.OutputStream;
                    fs.Flush();
                    fs.Close();
                    fs.Dispose();
                }
                catch(Exception ex)
                {
                    // A failure on one stream is logged and the loop goes on, so the remaining
                    // files still get closed.
                    _logger.Error(ex, "Error closing file output for config model with ID: " +
                        "{0}", pair.Key.ToString());
                }
            }
            // Drops the wrappers whose streams were just closed, so nothing later reuses a closed
            // writer.
            _outputFileStreams.Clear();
        }

        public void Dispose()
        {
            // Closes only if still open, so disposing after Close or StopLogging does not close
            // the streams a second time.
            if (IsOpen) Close();
            _outputFileStreams = null;
        }

        public void Write(StringObservation message, IConfigurable cfg)
        {
            if (message == null) return;
            // Blank values are skipped before the open check, so they never throw even when the
            // output is closed.
            if (string.IsNullOrWhiteSpace(message.Value))
            {
                _logger.Trace("Skipping file storage of empty message from: " + message.Source.Id.ToString());
            }
            else
            {
                if (!IsOpen) throw new WriteToOutputException(
                        $"File output is not open, unable to write message from {message.Source.Id}.  " +
                        $"DATA: {message.Value}");

                // Only message definitions with IsLogged set get a file; any other configuration
                // is silently ignored.
                var fileCfg = cfg.DetailedConfiguration as MessageDefinitionModel;
                if (fileCfg != null && fileCfg.IsLogged)
                {
                    var fileStream = getOutputFileStream(fileCfg);
                    // Each line holds the observation time converted to UTC in round-trip format,
                    // the definition ID and the raw value, separated by a comma and a space. A
                    // null stream means genOutputStream failed and logged the error, and the
                    // message is dropped.
                    if (fileStream != null) fileStream.WriteLine("{0}, {1}, {2}", message.Timestamp.ToUniversalTime().ToString("o"), fileCfg.ID, message.Value);
                }
            }
        }

        /// <summary>
        /// Only deletions are handled here; renamed or moved definitions are picked up by
        /// getOutputFileStream on their next write.
        /// </summary>
        public void RefreshFromConfig(PublishedConfigurationArgs e)
        {
            //consume any configurations that were removed
            foreach (var id in e.Deleted)
            {
                if (_outputFileStreams.ContainsKey(id))
                {
                    RawFileWrapper removed;
                    _outputFileStreams.TryRemove(id, out removed);
                    removed.Dispose();
                }
            }
        }

        public void StopLogging()
        {
            if (IsLoggingOutput) Close();
        }
        #endregion IOutput Members

        #region Private Helpers

        /// <summary>
        /// Returns the writer for cfg, creating it on first use. It replaces the writer when the
        /// stored wrapper dates from an earlier UTC day, or when the definition's name or
        /// LogFolderPath differs from the stored snapshot. For example, a file created late on one
        /// UTC day is closed by the first write after UTC midnight, and a file with the new day's
        /// name is opened.
        /// </summary>
        private StreamWriter getOutputFileStream(IConfigModel cfg)
        {
            RawFileWrapper outputFile = null;

            if (!_outputFileStreams.TryGetValue(cfg.ID, out outputFile))//we don't have an output stream, see if the config model we have still exists
            {
                outputFile = genOutputStream(cfg);//create it
            }
            else//is it time to create a new output file as the date has changed
            {
                if (outputFile.CreationTime.Date != DateTime.UtcNow.Date || cfg.Name != outputFile.ConfigInformation.Name ||
                    (cfg as MessageDefinitionModel).LogFolderPath != (outputFile.ConfigInformation as MessageDefinitionModel).LogFolderPath)
                {
                    // The old entry is removed before genOutputStream runs so that its TryAdd can
                    // store the new wrapper under the same ID.
                    _outputFileStreams.TryRemove(cfg.ID, out outputFile);
                    outputFile.OutputStream.Close();
                    outputFile = genOutputStream(cfg);
                }
            }

            return (outputFile == null ? null : outputFile.OutputStream);
        }

        private RawFileWrapper genOutputStream(IConfigModel cfg)
        {
            try
            {
                //have to make the directory for it to work if it's not there
                if (!Directory.Exists(_rootDir)) Directory.CreateDirectory(_rootDir);

                //sub folder if there is a path provided
                var ext = "RAW";
                // The extension is RAW for plain definitions; derived ones use CALC, or TW.CALC
                // when CalculationFunctionId equals 5.
                if (cfg is DerivedMessageDefModel)
                {
                    DerivedMessageDefModel definedCfg = cfg as DerivedMessageDefModel;
                    if (definedCfg.CalculationFunctionId == 5)
                    {
                        ext = "TW.CALC";
                    }
                    else
                    {
                        ext = "CALC";
                    }
                }
                // The name comes from the application settings, built from the definition name,
                // the current UTC time, the extension and a log suffix.
                var fileName = _appSettings.GetOutputFilename(cfg.Name, DateTime.UtcNow, ext, "log");
                var subFolder = (cfg as MessageDefinitionModel)?.LogFolderPath?.Trim();
                if(!string.IsNullOrWhiteSpace(subFolder))
                {
                    // Each character from GetInvalidPathChars in the subfolder is replaced with an
                    // underscore before the subfolder is prefixed to the file name.
                    fileName = Path.Combine(String.Join("_", subFolder.Split(Path.GetInvalidPathChars())), fileName);//get rid of any illegal characters
                    // Creates the subfolder under the root if it is absent, before the writer is
                    // opened.
                    if (!Directory.Exists(Path.Combine(_rootDir, subFolder))) Directory.CreateDirectory(Path.Combine(_rootDir, subFolder));
                }

                //setup the return variable
                var ret = new RawFileWrapper()
                {
                    ConfigInformation = cfg,
                    CreationTime = DateTime.UtcNow,
                    OutputStream = new StreamWriter(Path.Combine(_rootDir, fileName), true, Encoding.UTF8)
                    {
                        AutoFlush = true
                    }
                };

                //add to our log
                if (_outputFileStreams.TryAdd(cfg.ID, ret)) writeHeaderInformation(ret);
                //if this fails, it's because someone else added it since we last checked - so let's just check and get it again
                else _outputFileStreams.TryGetValue(cfg.ID, out ret);

                // The writer opens in append mode with AutoFlush, so each line reaches the file at
                // once and a file with the same name is extended. The result is either this
                // wrapper, with its header written because its TryAdd succeeded, or the one
                // another thread stored first under the same ID.
                return ret;
            }
            catch (Exception ex)
            {
                // Any failure creating the folder or opening the file is logged and turned into a
                // null, which Write treats as nothing to write.
                _logger.Error(ex, "Error generating wrapper around RAW file output stream for ID: {0}", cfg.ID);
                return null;
            }
        }

        private void writeHeaderInformation(RawFileWrapper wrapper)
        {
            // Header line naming the columns; it is written each time a wrapper is added, so an
            // appended-to file can hold several headers.
            wrapper.OutputStream.WriteLine("ACQ Timestamp (Server Time in UTC), MessageID, Data Value For: " + wrapper.ConfigInformation.Name);
        }

        #endregion Private Helpers
    }
}
