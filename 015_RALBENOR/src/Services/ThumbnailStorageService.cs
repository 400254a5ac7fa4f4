namespace RALBENOR.Services;

using Data.Logger;
using Data.Models.LedMapping;
using global::Avalonia.Media.Imaging;
using System.Reflection;
using System.Collections.Concurrent;
using SkiaSharp;

/// <summary>
/// Service for managing default shader thumbnails stored as embedded assets and user-defined thumbnails stored on disk.
/// Default thumbnails are pre-generated during build and embedded in the assembly.
/// User thumbnails are stored in the thumbnails folder and cached in memory.
/// </summary>
public sealed class ThumbnailStorageService : IThumbnailStorageService
{
    private readonly string _thumbnailsFolder;
    private readonly SerilogLogger _logger = SerilogLogger.Instance;

    // Thread-safe cache for loaded thumbnails (user-defined)
    private readonly ConcurrentDictionary<string, Bitmap> _thumbnailCache = new();

    public ThumbnailStorageService()
    {
        _thumbnailsFolder = Data.AppConstraints.ThumbnailsFolder;
        
        // Ensure thumbnails folder exists
        try
        {
            // Failure to create the folder is only logged; later file operations then fail and are
            // handled by their own catch blocks.
            if (!Directory.Exists(_thumbnailsFolder))
            {
                Directory.CreateDirectory(_thumbnailsFolder);
                _logger.LogInfo($"Created thumbnails folder: {_thumbnailsFolder}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
    }

    /// <summary>
    /// Saves user-defined thumbnail for a scene to disk and updates cache
    /// </summary>
    public async Task<bool> SaveThumbnailAsync(ISceneDescription sceneDescription, Bitmap thumbnail)
    {
        try
        {
            var fileName = GetThumbnailFileName(sceneDescription);
            var filePath = Path.Combine(_thumbnailsFolder, fileName);

            // The file is written before the cache entry is dropped, so a concurrent load can
            // reread the old cached bitmap only until removal, never a half-written state from
            // cache.
            await SaveBitmapAsync(thumbnail, filePath);
            
            // Remove and dispose old cached thumbnail to prevent UI from using stale cached version
            if (_thumbnailCache.TryRemove(fileName, out var oldBitmap))
            {
                oldBitmap?.Dispose();
            }
            
            _logger.LogInfo($"Saved user thumbnail for scene '{sceneDescription.Name}' to {filePath} (cache invalidated)");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// Loads thumbnail for a scene from embedded assets (default) or disk (user-defined)
    /// </summary>
    public async Task<Bitmap?> LoadThumbnailAsync(ISceneDescription sceneDescription)
    {
        try
        {
            var fileName = GetThumbnailFileName(sceneDescription);
            
            // Return cached thumbnail if available
            if (_thumbnailCache.TryGetValue(fileName, out var cachedThumbnail))
            {
                // Returned bitmaps are the cached instances; the save, delete, rename, restore and
                // clear paths dispose them, so a caller still holding one may be left with a
                // disposed bitmap.
                return cachedThumbnail;
            }

            // Check for user-defined thumbnail first
            var userThumbnailPath = Path.Combine(_thumbnailsFolder, fileName);
            if (File.Exists(userThumbnailPath))
            {
                Bitmap? userThumbnail = null;
                // The file stream is closed before the bitmap is cached so the file stays free for
                // later delete, rename or overwrite.
                await using (var stream = File.OpenRead(userThumbnailPath))
                {
                    userThumbnail = new Bitmap(stream);
                }
                // The cache key is the sanitized file name, so every mutating method must remove
                // the same key to keep callers from getting a stale or disposed bitmap.
                _thumbnailCache[fileName] = userThumbnail;
                return userThumbnail;
            }

            // Fall back to embedded default thumbnail
            var defaultThumbnail = await LoadEmbeddedThumbnailAsync(fileName);
            // A missing default is cached as null too, so later loads return null from the cache
            // without probing disk again until an operation removes the entry.
            _thumbnailCache[fileName] = defaultThumbnail;
            return defaultThumbnail;
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return null;
        }
    }

    /// <summary>
    /// Deletes user-defined thumbnail for a scene and clears it from cache.
    /// This will cause the scene to fall back to the default thumbnail.
    /// </summary>
    public async Task DeleteThumbnailAsync(ISceneDescription sceneDescription)
    {
        try
        {
            var fileName = GetThumbnailFileName(sceneDescription);
            var filePath = Path.Combine(_thumbnailsFolder, fileName);

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                
                // Dispose old cached bitmap before removing to prevent memory leak
                if (_thumbnailCache.TryRemove(fileName, out var oldBitmap))
                {
                    oldBitmap?.Dispose();
                }
                
                _logger.LogInfo($"Deleted user thumbnail for scene '{sceneDescription.Name}' (cache invalidated)");
            }
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
        }
        
        // The method has no real await; this keeps it async while all work stays synchronous.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Renames the user thumbnail file from the old scene name to the new scene name.
    /// Only affects user-defined thumbnails - default thumbnails are not renamed.
    /// Returns false if no user thumbnail exists or rename fails.
    /// </summary>
    public Task<bool> RenameThumbnailAsync(ISceneDescription oldSceneDescription, ISceneDescription newSceneDescription)
    {
        try
        {
            var oldFileName = GetThumbnailFileName(oldSceneDescription);
            var oldFilePath = Path.Combine(_thumbnailsFolder, oldFileName);

            // Only rename if a user thumbnail exists (defaults are not affected by rename)
            if (!File.Exists(oldFilePath))
            {
                _logger.LogInfo($"No user thumbnail found for '{oldSceneDescription.Name}' - nothing to rename");
                return Task.FromResult(false);
            }

            var newFileName = GetThumbnailFileName(newSceneDescription);
            var newFilePath = Path.Combine(_thumbnailsFolder, newFileName);

            // Destination should not exist (fresh thumbnail for new name), but if it does, overwrite it
            if (File.Exists(newFilePath) && !string.Equals(oldFilePath, newFilePath, StringComparison.OrdinalIgnoreCase))
            {
                // Deleting first lets File.Move succeed, since File.Move without an overwrite flag
                // throws when the destination exists.
                File.Delete(newFilePath);
            }

            File.Move(oldFilePath, newFilePath);

            // Remove and dispose cached old thumbnail, and remove cached new thumbnail
            // so it regenerates from the new disk file on next load
            if (_thumbnailCache.TryRemove(oldFileName, out var oldBitmap))
            {
                oldBitmap?.Dispose();
            }
            // The new name's cache entry may hold that scene's default or null, which would hide
            // the moved file, so it is dropped as well.
            if (_thumbnailCache.TryRemove(newFileName, out var newBitmap))
            {
                newBitmap?.Dispose();
            }
            
            _logger.LogInfo($"Renamed user thumbnail from '{oldSceneDescription.Name}' to '{newSceneDescription.Name}' " +
                            $"({oldFileName} → {newFileName}) (cache invalidated)");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns the user thumbnail path for a scene, derived from the sanitized scene name.
    /// Returns null if no matching user thumbnail file exists.
    /// </summary>
    public string? FindUserThumbnail(string sceneName)
    {
        var fileName = GetThumbnailFileName(sceneName);
        var filePath = Path.Combine(_thumbnailsFolder, fileName);
        return File.Exists(filePath) ? filePath : null;
    }

    /// <summary>
    /// Copies an image file as the user thumbnail for a scene unless one already exists.
    /// Returns false if a user thumbnail already exists or the image file is missing.
    /// </summary>
    public bool AddUserThumbnailIfMissing(string sceneName, string imageFile)
    {
        var fileName = GetThumbnailFileName(sceneName);
        var filePath = Path.Combine(_thumbnailsFolder, fileName);
        // Returns false without copying when either check fails; the copied image is used as is,
        // not resized or converted to JPEG.
        if (File.Exists(filePath) || !File.Exists(imageFile))
        {
            return false;
        }

        // Recreates the folder in case the constructor could not create it or it was removed while
        // running.
        Directory.CreateDirectory(_thumbnailsFolder);
        File.Copy(imageFile, filePath);

        // Drop any cached thumbnail so the new file is loaded next time
        if (_thumbnailCache.TryRemove(fileName, out var cached))
        {
            cached?.Dispose();
        }
        return true;
    }

    /// <summary>
    /// Restores default thumbnail for a scene by deleting user-defined thumbnail (if any)
    /// </summary>
    public Task<bool> RestoreDefaultThumbnailAsync(ISceneDescription sceneDescription)
    {
        try
        {
            var fileName = GetThumbnailFileName(sceneDescription);
            var userThumbnailPath = Path.Combine(_thumbnailsFolder, fileName);

            if (File.Exists(userThumbnailPath))
            {
                File.Delete(userThumbnailPath);
                
                // Dispose cached user thumbnail and remove so default takes effect
                if (_thumbnailCache.TryRemove(fileName, out var cached))
                {
                    cached?.Dispose();
                }
                
                _logger.LogInfo($"Restored default thumbnail for '{sceneDescription.Name}' (deleted user override, cache invalidated)");
                return Task.FromResult(true);
            }

            _logger.LogInfo($"No user thumbnail to restore for '{sceneDescription.Name}'");
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Checks if a scene has a default thumbnail available
    /// </summary>
    public bool IsDefaultThumbnailAvailable(ISceneDescription sceneDescription)
    {
        try
        {
            var fileName = GetThumbnailFileName(sceneDescription);
            // Remove the file extension and add the embedded resource path
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name must match the one built in LoadEmbeddedThumbnailAsync; change
            // both together.
            var resourceName = $"RALBENOR.Assets.ShaderThumbnails.{fileNameWithoutExt}.jpg";
            
            using var stream = assembly.GetManifestResourceStream(resourceName);
            return stream != null;
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// Checks if a scene has a user-defined thumbnail
    /// </summary>
    public bool HasUserThumbnail(ISceneDescription sceneDescription)
    {
        try
        {
            var fileName = GetThumbnailFileName(sceneDescription);
            var userThumbnailPath = Path.Combine(_thumbnailsFolder, fileName);
            return File.Exists(userThumbnailPath);
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return false;
        }
    }

    /// <summary>
    /// Clears the thumbnail cache
    /// </summary>
    public void ClearThumbnailCache()
    {
        var prevCount = _thumbnailCache.Count;
        // Bitmaps are disposed before Clear, and null entries from missing defaults are skipped by
        // the null check.
        foreach (var bitmap in _thumbnailCache.Values)
        {
            bitmap?.Dispose();
        }
        _thumbnailCache.Clear();
        _logger.LogInfo($"Thumbnail cache cleared ({prevCount} entries removed)");
    }

    #region Private Helper Methods

    private async Task<Bitmap?> LoadEmbeddedThumbnailAsync(string fileName)
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            var resourceName = $"RALBENOR.Assets.ShaderThumbnails.{fileNameWithoutExt}.jpg";

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                return null;
            }

            // Copy the resource stream into memory before decoding
            using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            memoryStream.Position = 0;
            
            return new Bitmap(memoryStream);
        }
        catch (Exception ex)
        {
            _logger.LogException(ex);
            return null;
        }
    }

    private static string GetThumbnailFileName(ISceneDescription sceneDescription)
    {
        return GetThumbnailFileName(sceneDescription.Name);
    }

    private static string GetThumbnailFileName(string sceneName)
    {
        // Use only the scene name (sanitized) - guaranteed no dots, no spaces, no hashtags
        var sanitizedName = sceneName;
        
        // Remove invalid file name characters
        var invalidChars = Path.GetInvalidFileNameChars();
        foreach (var invalidChar in invalidChars)
        {
            // Sanitizing is lossy: different scene names can map to the same file, for example "a
            // b" and "a.b" both become "a_b.jpg", and such scenes then share one thumbnail and
            // cache entry.
            sanitizedName = sanitizedName.Replace(invalidChar, '_');
        }
        
        // Replace problematic characters with underscore
        // Spaces ("Velvet Sun" → "Velvet_Sun.jpg")
        // Dots ("velvet.novta" → "velvet_novta.jpg" - no dual extension issue)
        // Hashtags
        sanitizedName = sanitizedName.Replace(' ', '_').Replace('.', '_').Replace('#', '_');
        
        // Ensure reasonable length (max 100 chars before .jpg)
        if (sanitizedName.Length > 100)
        {
            sanitizedName = sanitizedName.Substring(0, 100);
        }
        
        return $"{sanitizedName}.jpg";
    }

    private async Task SaveBitmapAsync(Bitmap bitmap, string filePath, int quality = 85)
    {
        await Task.Run(() =>
        {
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            stream.Position = 0;
            // The Avalonia bitmap is round-tripped through an in-memory encoded stream because
            // SkiaSharp can only decode bytes, not take the Avalonia object directly.
            using var skBitmap = SKBitmap.Decode(stream);
            
            // A null decode or resize returns without writing a file, and SaveThumbnailAsync still
            // reports true and invalidates the cache in that case.
            if (skBitmap == null)
            {
                _logger.LogInfo($"Failed to decode Avalonia bitmap to SkiaSharp for {filePath}");
                return;
            }
            
            // Resize to 240x135 (16:9 aspect ratio) with proper dimensions
            // Calculate proper proportions maintaining aspect ratio
            var (width, height) = CalculateDimensions(skBitmap.Width, skBitmap.Height, 240, 135);
            
            using var resizedBitmap = skBitmap.Resize(new SKImageInfo(width, height), SKFilterQuality.High);
            
            if (resizedBitmap == null)
            {
                _logger.LogInfo($"Failed to resize SkiaSharp bitmap for {filePath}");
                return;
            }
            
            using var image = SKImage.FromBitmap(resizedBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
            // File.Create truncates any existing user thumbnail, so saving over a scene replaces
            // it in place.
            using var fileStream = File.Create(filePath);
            data.SaveTo(fileStream);
            
            var fileSize = new FileInfo(filePath).Length;
            _logger.LogInfo($"Successfully saved JPEG thumbnail: {filePath} " +
                           $"({skBitmap.Width}×{skBitmap.Height} → {width}×{height}, " +
                           $"quality: {quality}%, size: {fileSize} bytes)");
        });
    }
    
    /// <summary>
    /// Calculate target dimensions maintaining aspect ratio
    /// </summary>
    private static (int width, int height) CalculateDimensions(int originalWidth, int originalHeight, int maxWidth, int maxHeight)
    {
        // Scales to fit inside maxWidth x maxHeight using the smaller ratio, then clamps each side
        // to a floor. Example: 1920x1080 into 240x135 gives ratio 0.125 and 240x135; 1000x1000
        // gives ratio 0.135 and 135x135, then the width floor lifts it to 135x135 (135 >= 120). A
        // 100x1000 source gives 13x135, clamped to 120x135, so the floors can change the aspect
        // ratio.
        var widthRatio = (double)maxWidth / originalWidth;
        var heightRatio = (double)maxHeight / originalHeight;
        var ratio = Math.Min(widthRatio, heightRatio);
        
        // Ensure minimum size
        var height = Math.Max(90, (int)(originalHeight * ratio));  // min: 90
        var width = Math.Max(120, (int)(originalWidth * ratio));   // min: 120
        
        return (width, height);
    }

    #endregion
}
