// Stand-in for Rebex.IO.Compression's zip archive, with only the calls the shared code makes
// (open, ProblemDetected, Extract("*", dir), Close); the work is handed to System.IO.Compression.
using System;
using System.IO;

namespace Rebex.IO.Compression
{
    public enum ArchiveOpenMode
    {
        Open
    }

    public class ZipProblemDetectedEventArgs : EventArgs
    {
    }

    public class ArchiveOperationResult
    {
        public int FilesAffected { get; internal set; }
        public long FilesCompressedLength { get; internal set; }
        public long FilesUncompressedLength { get; internal set; }
    }

    public class ZipArchive
    {
        private readonly System.IO.Compression.ZipArchive archive;

        /// <summary>Raised for each entry that cannot be extracted; the entry is skipped.</summary>
        public event EventHandler<ZipProblemDetectedEventArgs> ProblemDetected;

        /// <summary>Throws if the file is missing or not a zip.</summary>
        public ZipArchive(string path, ArchiveOpenMode mode)
        {
            archive = System.IO.Compression.ZipFile.OpenRead(path);
        }

        /// <summary>
        /// Extracts every entry into directory, keeping the folders inside the zip and overwriting
        /// files. Only the pattern "*" is supported.
        /// </summary>
        public ArchiveOperationResult Extract(string pattern, string directory)
        {
            if (pattern != "*")
            {
                throw new NotSupportedException("Only the pattern \"*\" is supported.");
            }
            ArchiveOperationResult result = new ArchiveOperationResult();
            string root = Path.GetFullPath(directory + Path.DirectorySeparatorChar);
            foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                try
                {
                    if (!target.StartsWith(root, StringComparison.Ordinal))
                    {
                        throw new IOException("Entry lies outside the target folder: " + entry.FullName);
                    }
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target, true);
                    result.FilesAffected++;
                    result.FilesCompressedLength += entry.CompressedLength;
                    result.FilesUncompressedLength += entry.Length;
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
                {
                    ProblemDetected?.Invoke(this, new ZipProblemDetectedEventArgs());
                }
            }
            return result;
        }

        public void Close()
        {
            archive.Dispose();
        }
    }
}
