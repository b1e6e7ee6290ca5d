// Test helper: the Avalonia application that [AvaloniaFact] tests run in, headless. Until App is in the build it is a
// plain application with the Fluent theme; then it becomes AppBuilder.Configure<App>().
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(IsleCompanion.Tests.HeadlessTestApp))]
// The app keeps process-wide state (theme resources, settings and data folders), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IsleCompanion.Tests;

public sealed class HeadlessTestApp : Application
{
    public override void Initialize() => Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HeadlessTestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
