/*
 * Forwards file and folder operations to System.IO, so code written against IFilesystemProvider
 * reaches the real disk through this class. Nearly every member is a one-line delegation; only
 * temp-file creation and file listing add logic of their own.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils
{
    /// <summary>
    /// IFilesystemProvider over System.IO.
    /// </summary>
    public sealed class FilesystemProvider : IFilesystemProvider
    {
        /// <summary>
        /// Reads the process working directory on every access, so it follows any later change to
        /// it.
        /// </summary>
        public string CurrentFolder => Directory.GetCurrentDirectory();

        public string CombinePath(string folder, string name) => Path.Combine(folder, name);

        public string GetFilename(string path) => Path.GetFileName(path);

        public bool CheckFileExists(string path) => File.Exists(path);

        /// <summary>
        /// Replaces the destination when it exists.
        /// </summary>
        public void Move(string source, string destination) => File.Move(source, destination, true);

        public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);

        public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken)
            => File.ReadAllBytesAsync(path, cancellationToken);

        public Task WriteAllDataAsync(string path, byte[] data, CancellationToken cancellationToken)
            => File.WriteAllBytesAsync(path, data, cancellationToken);

        public async Task<string> CreateTempFileAsync(byte[] data, CancellationToken cancellationToken)
        {
            // GetTempFileName creates the empty, uniquely named file itself; the write then fills
            // it, and the caller receives its path.
            string path = Path.GetTempFileName();
            await File.WriteAllBytesAsync(path, data, cancellationToken).ConfigureAwait(false);
            return path;
        }

        public IEnumerable<string> EnumerateDirectories(string path) => Directory.EnumerateDirectories(path);

        /// <summary>
        /// "**" lists every file below the folder; any other pattern matches in the folder only.
        /// </summary>
        public IEnumerable<string> GetAllFiles(ref string folder, ref string searchPattern)
        {
            // A missing folder yields an empty sequence instead of the exception EnumerateFiles
            // would throw.
            if (!Directory.Exists(folder))
                return [];
            // The ref parameters are only read here. With "**" the pattern itself is dropped and
            // "*" is searched in all subfolders; for example "*.json" lists only the folder's own
            // JSON files.
            return searchPattern == "**"
                ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                : Directory.EnumerateFiles(folder, searchPattern, SearchOption.TopDirectoryOnly);
        }
    }
}
