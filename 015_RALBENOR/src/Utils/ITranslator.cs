/*
 * Returns a string-to-string translation table for a language and lists the supported languages.
 */
using System.Collections.Generic;

namespace RALBENOR.Utils;

public interface ITranslator
{ 
	IReadOnlyDictionary<string, string> GetTranslation(string language);
	IEnumerable<string> SupportedLanguages { get; }	
}
