/*
 * Turns a JSON document with a top-level RALBENOR array into version descriptions. Each entry's
 * version string becomes a RalbenorVersion and its stage names become RalbenorStage values. Null
 * or empty input, or a document without that array, gives an empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RALBENOR.Data;
using RALBENOR.Data.Models;
using RALBENOR.Models;

namespace RALBENOR.Utils
{
	public sealed class RalbenorVersionsDeserializer : IRalbenorVersionsDeserializer
	{
		public IEnumerable<RalbenorVersionDescription> GetRalbenorVersions(string serialized)
		{
			Root? root;
			if (!string.IsNullOrEmpty(serialized))
			{
				// Malformed JSON makes System.Text.Json throw here. Property names must match the
				// record and Root member names, and by default the match is case-sensitive.
				root = global::System.Text.Json.JsonSerializer.Deserialize<Root>(serialized);
			}
			else
			{
				root = null;
			}
			IEnumerable<RalbenorVersionDescription>? enumerable = null;
			if (root != null)
			{
				List<RALBENOR>? ralbenor = root.RALBENOR;
				if (ralbenor != null)
				{
					// Select is lazy, so version and stage parsing run only when the caller
					// enumerates the result. Bad values therefore throw at that point, not inside
					// this method.
					enumerable = ralbenor.Select(delegate (RALBENOR item)
					{
						RalbenorVersion versionNumber = new RalbenorVersion(item.VersionNumber);
						IEnumerable<RalbenorStage> stages = item.Stages.Select(delegate (string x)
						{
							if (string.IsNullOrEmpty(x))
							{
								throw new ArgumentNullException(@"value");
							}
							// Enum.Parse is case-sensitive here and throws ArgumentException for a
							// name that is not a RalbenorStage member.
							return global::System.Enum.Parse<RalbenorStage>(x);
						});
						return new RalbenorVersionDescription(versionNumber, item.ReleaseNotesUri, item.WindowsInstallerUri, item.MacOSInstallerUri, stages);
					});
				}
			}
			// Null or empty input, or a root without an RALBENOR list, yields an empty sequence rather
			// than null.
			if (enumerable == null)
			{
				enumerable = Enumerable.Empty<RalbenorVersionDescription>();
			}
			return enumerable;
		}

		public sealed record RALBENOR(string VersionNumber, string ReleaseNotesUri, string WindowsInstallerUri, string MacOSInstallerUri, IEnumerable<string> Stages);

		public class Root
		{
			public List<RALBENOR>? RALBENOR { get; set; }
		}
	}
}
