/*
 * Pulls the notes section out of raw release notes by trying each pattern in order. It returns the
 * trimmed named group from the first match, or the raw text when nothing matches or the extracted
 * text is empty.
 */
using System.Text.RegularExpressions;

namespace RALBENOR.Utils
{
	public sealed class ReleaseNotesConverter : IReleaseNotesConverter
	{
		private const string NotesGroupName = "";

		private static readonly Regex[] patterns = new Regex[]
		{
			new Regex("", RegexOptions.IgnoreCase | RegexOptions.Singleline),
			new Regex("", RegexOptions.IgnoreCase | RegexOptions.Singleline)
		};

		public string Convert(string rawReleaseNotes)
		{
			string result = string.Empty;
			if (string.IsNullOrEmpty(rawReleaseNotes))
			{
				return result;
			}
			foreach (Regex pattern in patterns)
			{
				Match match = pattern.Match(rawReleaseNotes);
				if (match.Success)
				{
					result = match.Groups[NotesGroupName].Value.Trim();
					// Stopping at the first match gives earlier patterns priority over later ones.
					break;
				}
			}
			if (string.IsNullOrEmpty(result))
			{
				result = rawReleaseNotes;
			}
			return result;
		}
	}
}
