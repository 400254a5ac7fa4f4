/*
 * Holds the bindable state for a test window. The constructor loads preferences from the
 * preferences path, copies the stored license email and voucher into settable properties, and
 * builds nine fixture groups. Setters notify the view through ReactiveUI, and clicking a group
 * toggles its own selection.
 */
namespace RALBENOR.Avalonia;

using System.Collections.ObjectModel;
using System.Globalization;
using RALBENOR.Audio;
using RALBENOR.Data;
using RALBENOR.Data.Enums;
using RALBENOR.Utils;
using ReactiveUI;
using RALBENOR.Utils.Extensions;
using RALBENOR.ViewModels.Show;

public class TestWindowViewModel : ReactiveObject
{
  private AudioControl? _audioControl;
  private double _faderScale;
  private string? _licenseKey;
  private string? _licenseEmail;
  public Preferences Preferences;
  private ObservableCollection<FixturesLogicalGroupViewModel>? _groups;


  public AudioControl? AudioControl
  {
    get => _audioControl;
    set => this.RaiseAndSetIfChanged(ref _audioControl, value);
  }

  public double FaderScale
  {
    get => _faderScale;
    set => this.RaiseAndSetIfChanged(ref _faderScale, value);
  }

  public string? LicenseVoucher
  {
    get => _licenseKey;
    set => this.RaiseAndSetIfChanged(ref _licenseKey, value);
  }

  public string? LicenseEmail
  {
    get => _licenseEmail;
    set => this.RaiseAndSetIfChanged(ref _licenseEmail, value);
  }

  /// <summary>
  /// Uses the invariant culture, so the day, full month name and four-digit year read the same
  /// whatever the user's locale.
  /// </summary>
  public string ExpiryText => Preferences.License.Expiry.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture);

  /// <summary>
  /// Always shows the Free tier's name; the loaded license is not consulted.
  /// </summary>
  public string PolicyText => LicenseTier.Free.ToString();

  public ObservableCollection<FixturesLogicalGroupViewModel>? Groups
  {
    get => _groups;
    set => this.RaiseAndSetIfChanged(ref _groups, value);
  }

  public TestWindowViewModel()
  {
    Preferences = SettingsFileService.Load<Preferences>(AppConstraints.PreferencesPath);
    LicenseEmail = Preferences.License.Email;
    LicenseVoucher = Preferences.License.Voucher;

    Groups = [];

    // Runs for i = 1 through 9, so the groups are named "1" to "9".
    for (var i = 1; i < 10; i++)
    {
      Groups.Add(new FixturesLogicalGroupViewModel(i.ToString()));
    }

    // One handler serves every group, because each click passes in the group that raised it.
    Groups.ForEach(x =>
    {
      x.OnClick += OnGroupClick;
    });

  }

  /// <summary>
  /// A second click on the same group deselects it, and selecting one group leaves the others
  /// unchanged.
  /// </summary>
  void OnGroupClick(IFixturesLogicalGroupViewModel group)
  {
    group.IsSelected = !group.IsSelected;
  }
}
