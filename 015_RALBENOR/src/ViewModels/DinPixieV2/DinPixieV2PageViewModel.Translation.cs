using System.Collections.Generic;
using System.Globalization;

namespace RALBENOR.ViewModels.DinPixieV2
{
    public sealed partial class DinPixieV2PageViewModel : RalbenorBaseViewModel, IDinPixieDraftOwner, IDinPixieBackupTarget, IDinPixieFirmwareTabOwner
    {
        /// <summary>
        /// Looks {key} up in the language in use, falling back to the key itself until it arrives.
        /// </summary>
        private string Translate(string key)
        {
            IReadOnlyDictionary<string, string>? language = this.LocalizationStrings;
            // An empty translation also falls back to the key.
            return language is not null && language.TryGetValue(key, out string? text) && !string.IsNullOrEmpty(text) ? text : key;
        }

        /// <summary>
        /// Composes a sentence in the language in use, from its pattern and what it counts.
        /// </summary>
        private string Format(string key, params object[] arguments)
        {
            return string.Format(CultureInfo.CurrentCulture, this.Translate(key), arguments);
        }
    }
}
