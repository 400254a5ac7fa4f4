using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RALBENOR.Utils
{
    /// <summary>
    /// File and folder access the services go through, so tests can point them at a folder of
    /// their own.
    /// </summary>
    public interface IFilesystemProvider
    {
        string CurrentFolder { get; }
        string CombinePath(string folder, string name);
        string GetFilename(string path);
        bool CheckFileExists(string path);
        void Move(string source, string destination);
        void WriteAllText(string path, string contents);
        Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken);
        Task WriteAllDataAsync(string path, byte[] data, CancellationToken cancellationToken);
        /// <summary>Writes the data to a new temporary file and returns its path.</summary>
        Task<string> CreateTempFileAsync(byte[] data, CancellationToken cancellationToken);
        IEnumerable<string> EnumerateDirectories(string path);
        IEnumerable<string> GetAllFiles(ref string folder, ref string searchPattern);
    }
}
