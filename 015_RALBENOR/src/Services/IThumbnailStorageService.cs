using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR.Services
{
	/// <summary>
	/// Service for managing scene thumbnail persistence in the user data directory.
	/// Keeps per-user, provisioned-but-replaceable thumbnails out of the install directory.
	/// </summary>
	public interface IThumbnailStorageService
	{
		/// <summary>
		/// Saves a thumbnail for a scene to the images directory.
		/// </summary>
		Task<bool> SaveThumbnailAsync(ISceneDescription sceneDescription, Bitmap thumbnail);

		/// <summary>
		/// Loads a custom thumbnail for a scene from the images directory.
		/// Returns null if no custom thumbnail exists.
		/// </summary>
		Task<Bitmap?> LoadThumbnailAsync(ISceneDescription sceneDescription);

		/// <summary>
		/// Deletes a custom thumbnail for a scene.
		/// The thumbnail will be regenerated from shader on next access if not found.
		/// </summary>
		Task DeleteThumbnailAsync(ISceneDescription sceneDescription);

		/// <summary>
		/// Renames a custom thumbnail for a scene.
		/// </summary>
		Task<bool> RenameThumbnailAsync(ISceneDescription oldSceneDescription, ISceneDescription newSceneDescription);

		/// <summary>
		/// Restores the default (install-copy) thumbnail for a scene by deleting the
		/// user-data copy. Subsequent loads fall back to the install default if it
		/// exists, otherwise to a shader-generated thumbnail.
		/// </summary>
		Task<bool> RestoreDefaultThumbnailAsync(ISceneDescription sceneDescription);

		/// <summary>
		/// Returns true if the install directory holds a provisioned default
		/// thumbnail for this scene.
		/// </summary>
		bool IsDefaultThumbnailAvailable(ISceneDescription sceneDescription);

		/// <summary>
		/// Returns true if a thumbnail file exists in the user data directory for this scene.
		/// </summary>
		bool HasUserThumbnail(ISceneDescription sceneDescription);

		/// <summary>
		/// Returns the file name (not the full path) of the thumbnail in the user data
		/// directory for the given scene, or null if none exists.
		/// </summary>
		string? FindUserThumbnail(string sceneName);

		/// <summary>
		/// Copies <paramref name="imageFile"/> into the user data directory as the
		/// thumbnail for <paramref name="sceneName"/>, but only when the scene has none
		/// there yet — never overwrites an existing one. Used to install the thumbnails
		/// of a show imported from another machine. Returns true when a file was copied.
		/// </summary>
		bool AddUserThumbnailIfMissing(string sceneName, string imageFile);

		/// <summary>
		/// Clears the thumbnail cache, forcing reload of all thumbnails.
		/// </summary>
		void ClearThumbnailCache();
	}
}
