namespace RALBENOR.Utils;

/// <summary>Конвертер данных, в том числе названия версим и описаний</summary>
public interface IReleaseNotesConverter
{
    /// <summary>
    /// Turns raw release notes text into display form.
    /// </summary>
    string Convert(string rawReleaseNotes);
}
