using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using RALBENOR.Avalonia.Themes;

[assembly: AvaloniaTestApplication(typeof(RALBENOR.Tests.HeadlessTestApp))]

namespace RALBENOR.Tests;

/// <summary>The application the [AvaloniaFact] tests run in: Fluent plus the program's control themes.</summary>
public class HeadlessTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Resources.MergedDictionaries.Add(new RalbenorControlThemes());
    }
}
