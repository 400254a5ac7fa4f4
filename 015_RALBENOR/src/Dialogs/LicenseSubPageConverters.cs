/*
 * Supplies binding converters that each compare a LicenseSubPage value with one member and return
 * true only on an exact match.
 */
using Avalonia.Data.Converters;

using RALBENOR.Data;
using RALBENOR.Models;

namespace RALBENOR.Dialogs
{
    public static class LicenseSubPageConverters
    {
        public static readonly FuncValueConverter<LicenseSubPage, bool> IsNone =
           new(p => p == LicenseSubPage.None);

        public static readonly FuncValueConverter<LicenseSubPage, bool> IsChangeLicense =
          new(p => p == LicenseSubPage.ChangeLicense);
    }
}
