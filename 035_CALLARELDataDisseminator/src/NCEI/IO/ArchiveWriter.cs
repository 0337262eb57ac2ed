/*
 * Wraps a ZipArchive opened in update mode so callers can add entries to a zip file on disk and
 * read them back before it is finished. Open and Close do nothing when repeated. Entries can only
 * be opened between them, and the zip is written out when Close or Dispose releases the archive.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace CALLAREL.DataDisseminator.NCEI.IO
{
    public class ArchiveWriter : IDisposable
    {
        public string FilePath { get; }
        public ZipArchive Archive { get; private set; } = null;
        public bool IsOpen { get; private set; } = false;

        private bool _disposed = false;

        public ArchiveWriter(string filePath, bool open = false)
        {
            FilePath = filePath;
            if (open) Open();
        }

        public void Open()
        {
            if (IsOpen) return;

            // Update mode creates the file when it is missing and lets entries already written be
            // reopened for reading, which the packager's manifest step depends on.
            Archive = ZipFile.Open(FilePath, ZipArchiveMode.Update);
            IsOpen = true;
        }

        public void Close()
        {
            if (!IsOpen) return;

            Archive.Dispose();
            IsOpen = false;
        }

        public Stream OpenEntry(string name)
        {
            if (!IsOpen) throw new InvalidOperationException("Archive is not open and cannot be written to");

            return Archive.CreateEntry(name).Open();
        }

        public void WriteEntry(Stream stream, string name = null)
        {
            using (var zipStream = OpenEntry(name ?? Path.GetRandomFileName())) {
                stream.CopyTo(zipStream);
            }
        }

        public void Dispose() => Dispose(true);

        protected void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing) {
                // Dispose of managed resources
                Close();
            }

            Archive = null; // no native resources to dispose of

            _disposed = true;
        }
    }
}
