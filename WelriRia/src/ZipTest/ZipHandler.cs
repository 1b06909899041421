/*
 * Reads zip archives through System.IO.Compression. Open wraps a file stream in a read-mode
 * ZipArchive, ReadCentralDir lists the entries with name, size and time, ExtractFile writes one
 * entry to disk, and Close disposes both objects. Each listed entry keeps its ZipArchiveEntry, so
 * extraction needs the handler still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ZipTest
{
    /// <summary>
    /// Zip file reader with the calls of ZipStorer (Open, ReadCentralDir, ExtractFile, Close),
    /// built on System.IO.Compression.
    /// </summary>
    public class ZipHandler
    {
        public class ZipFileEntry
        {
            public string FilenameInZip;
            public long FileSize;
            public DateTime ModifyTime;
            internal ZipArchiveEntry ArchiveEntry;

            public override string ToString()
            {
                return FilenameInZip;
            }
        }

        private FileStream _zipFileStream;
        private ZipArchive _archive;

        public static ZipHandler Open(string filename, FileAccess access)
        {
            var zip = new ZipHandler();
            // The stream is opened with the caller's access, but the archive is always read-only.
            // FileMode.Open throws if the file does not exist.
            zip._zipFileStream = new FileStream(filename, FileMode.Open, access);
            try
            {
                zip._archive = new ZipArchive(zip._zipFileStream, ZipArchiveMode.Read);
            }
            catch
            {
                // ZipArchive throws on data that is not a zip, so the stream is disposed before
                // rethrowing to avoid leaving the file open.
                zip._zipFileStream.Dispose();
                throw;
            }
            return zip;
        }

        /// <summary>
        /// All entries of the zip, folders included (their names end with "/").
        /// </summary>
        public List<ZipFileEntry> ReadCentralDir()
        {
            var result = new List<ZipFileEntry>();
            foreach (var archiveEntry in _archive.Entries)
            {
                // LastWriteTime.DateTime drops the offset, so ModifyTime is the stored clock time
                // with DateTimeKind.Unspecified.
                result.Add(new ZipFileEntry
                {
                    FilenameInZip = archiveEntry.FullName,
                    FileSize = archiveEntry.Length,
                    ModifyTime = archiveEntry.LastWriteTime.DateTime,
                    ArchiveEntry = archiveEntry
                });
            }
            return result;
        }

        /// <summary>
        /// Extract an entry to a file (or create the folder of a folder entry), replacing what is there.
        /// </summary>
        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            if (entry.FilenameInZip.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(filename);
                return true;
            }

            // For a bare file name GetDirectoryName gives an empty string, so no folder is made
            // and the file lands in the current directory.
            string folder = Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Overwrite is true, so an existing file is replaced. Any failure throws instead of
            // returning false, so this method never returns false.
            entry.ArchiveEntry.ExtractToFile(filename, true);
            return true;
        }

        public void Close()
        {
            // The archive is disposed before the stream it reads. Nulling both fields makes a
            // second Close do nothing.
            _archive?.Dispose();
            _archive = null;
            _zipFileStream?.Dispose();
            _zipFileStream = null;
        }
    }
}
