namespace RALBENOR.PluginInstall;

/// Puts a staged plugin in place as a plugin folder.
///
/// The order is deliberate. Staging is the failure-prone step, and while it runs the
/// plugin's current copy is untouched. A finished staging is moved in with a rename, after
/// the current copy has been moved aside. When staging fails, the staging folder is removed
/// and the existing copy is left exactly as it was. When the move-in fails, the replaced
/// copy is moved back; if that fails too, the error says where it was left.
public static class PluginBundle {
	/// <summary>
	/// The work folder's name, shared by every plugin's staging and move space and swept
	/// by the next install. It exists because a plugin folder's siblings are scanned as
	/// plugins: staging a replacement right beside it is not hidden by anything.
	/// </summary>
	public const string WorkFolderName = "RALBENOR plugin install";

	/// <summary>
	/// target is the plugin folder itself; stage gets the fresh work folder and returns the path of
	/// what it built there, which must be on the same volume so the later Move is a rename.
	/// </summary>
	public static PluginInstallResult Install(string target, Func<string, string> stage) {
		var pluginRoot = Path.GetDirectoryName(target)
			?? throw new ArgumentException($"'{target}' has no plugin folder", nameof(target));
		// The work folder sits one level above the plugin root, so it is never scanned as a
		// plugin; when pluginRoot has no parent, it falls back to inside pluginRoot.
		var workRoot = Path.Combine(Path.GetDirectoryName(pluginRoot) ?? pluginRoot, WorkFolderName);
		// Sweeps leftovers from earlier installs, including a replaced copy that couldn't be
		// restored and was reported by path.
		ClearWorkFolder(workRoot);
		// A fresh Guid subfolder keeps this run's staging apart from anything the sweep couldn't
		// remove.
		var work = Path.Combine(workRoot, Guid.NewGuid().ToString("N"));
		string staged;
		var replacedPath = Path.Combine(work, "replaced");
		bool hadOriginal;
		try {
			// The staging folder is created first because a staging delegate may expect the
			// directory to exist already; the plugin folder is created too so the first move
			// has somewhere to go when nothing is installed yet.
			Directory.CreateDirectory(work);
			Directory.CreateDirectory(pluginRoot);
			staged = stage(work);
		} catch (Exception ex) {
			ClearWorkFolder(workRoot);
			return new PluginInstallResult(PluginInstallOutcome.Failed,
				"Couldn't put the new plugin together: " + ex.Message);
		}
		// Checked after staging, so a plugin that appeared while staging ran is still moved aside.
		hadOriginal = Exists(target);
		if (hadOriginal) {
			try {
				Move(target, replacedPath);
			} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
				ClearWorkFolder(workRoot);
				// Windows fails this rename while anything holds the folder or its files,
				// so there the refusal is reported as the plugin being in use.
				return new PluginInstallResult(
					OperatingSystem.IsWindows()
						? PluginInstallOutcome.InUse
						: PluginInstallOutcome.Failed,
					"Couldn't move the installed plugin aside: " + ex.Message);
			}
		}
		try {
			Move(staged, target);
		} catch (Exception ex) {
			// With no original there is nothing to restore, so this counts as restored.
			var restored = !hadOriginal || TryMove(replacedPath, target);
			// An unrestored copy keeps the work folder, because the error points into it.
			if (restored) {
				ClearWorkFolder(workRoot);
			}
			return new PluginInstallResult(PluginInstallOutcome.Failed,
				"Couldn't put the new plugin in place: " + ex.Message
				+ (restored ? "" : $" The plugin it replaced is at '{replacedPath}'."));
		}
		ClearWorkFolder(workRoot);
		return PluginInstallResult.Installed;
	}

	/// <summary>
	/// Copies a plugin folder into the staging folder, under the name <c>new</c>, and
	/// returns the copy's path.
	/// </summary>
	public static string CopyInto(string source, string work) {
		var target = Path.Combine(work, "new");
		CopyDirectory(source, target);
		return target;
	}

	/// Takes a path out, even when files inside it are read-only: the attributes are
	/// reset as it goes. Best-effort; a path that can't be removed is left in place.
	public static void Remove(string path) {
		try {
			if (Directory.Exists(path)) {
				var info = new DirectoryInfo(path);
				foreach (var item in info.EnumerateFileSystemInfos("*", SearchOption.AllDirectories)) {
					// Resets read-only and other attributes so the recursive delete isn't refused.
					item.Attributes = item is DirectoryInfo ? FileAttributes.Directory : FileAttributes.Normal;
				}
				info.Attributes = FileAttributes.Directory;
				info.Delete(recursive: true);
			} else if (File.Exists(path)) {
				File.SetAttributes(path, FileAttributes.Normal);
				File.Delete(path);
			}
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
		}
	}

	/// The work folder holds nothing between installs. Best-effort: what can't be
	/// removed now is tried again by the next install.
	static void ClearWorkFolder(string workRoot) {
		if (!Directory.Exists(workRoot)) {
			return;
		}
		foreach (var entry in Directory.EnumerateFileSystemEntries(workRoot)) {
			Remove(entry);
		}
		try {
			// Only an empty work folder is deleted; an entry that survived Remove keeps it for the
			// next sweep.
			if (!Directory.EnumerateFileSystemEntries(workRoot).Any()) {
				Directory.Delete(workRoot);
			}
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			// Left to the next install to find empty and remove.
		}
	}

	static bool Exists(string path) => Directory.Exists(path) || File.Exists(path);

	/// <summary>
	/// Anything that isn't a file is handed to Directory.Move, so a missing source throws from
	/// there.
	/// </summary>
	static void Move(string from, string to) {
		if (File.Exists(from)) {
			File.Move(from, to);
		} else {
			Directory.Move(from, to);
		}
	}

	static bool TryMove(string from, string to) {
		try {
			Move(from, to);
			return true;
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			return false;
		}
	}

	/// Recursive copy.
	static void CopyDirectory(string source, string target) {
		Directory.CreateDirectory(target);
		foreach (var file in Directory.EnumerateFiles(source)) {
			// File.Copy without overwrite throws if the target already holds that name.
			File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
		}
		foreach (var directory in Directory.EnumerateDirectories(source)) {
			CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
		}
	}
}
