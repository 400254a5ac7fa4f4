using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Diagnostics;
using RALBENOR.Data.Logger;

namespace RALBENOR.Utils.LedMapping;

/// <summary>
/// Loads the shader scenes kept as files in the program's "shaders" folder (under the
/// filesystem provider's current folder): each file's text is kept by its file name without
/// extension. A missing folder loads nothing; a file that cannot be read is logged and skipped.
/// </summary>
public sealed class SceneLoader : ISceneLoader
{
    private readonly IFilesystemProvider _filesystemProvider;
    private readonly IRalbenorLogger _logger;
    private IReadOnlyDictionary<string, string> _shaders = new Dictionary<string, string>();

    public SceneLoader(IFilesystemProvider filesystemProvider, IRalbenorLogger logger)
    {
        Guard.IsNotNull(filesystemProvider);
        Guard.IsNotNull(logger);

        _filesystemProvider = filesystemProvider;
        _logger = logger;
    }

    /// <summary>
    /// The shader texts of the last completed fill, by scene name.
    /// </summary>
    public IReadOnlyDictionary<string, string> Shaders => _shaders;

    /// <summary>
    /// Reads the folder again on every call, so a reinitialisation picks up added or removed
    /// files; the previous set stays in place until the new one is complete.
    /// </summary>
    public async Task FillShadersAsync(CancellationToken cancellationToken)
    {
        var folder = _filesystemProvider.CombinePath(_filesystemProvider.CurrentFolder, ConstStrings.Shaders);
        var searchPattern = "*";
        var shaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in _filesystemProvider.GetAllFiles(ref folder, ref searchPattern))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var bytes = await _filesystemProvider.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false);
                shaders[Path.GetFileNameWithoutExtension(_filesystemProvider.GetFilename(file))] = Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogException(ex);
            }
        }

        _shaders = shaders;
        _logger.LogInfo($"SceneLoader: {shaders.Count} shader scene(s) loaded from {folder}");
    }
}
