// Test helper: the application that [AvaloniaFact] tests run in, headless: the real App.
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(IsleCompanion.Tests.HeadlessTestApp))]
// The app keeps process-wide state (theme resources, settings and data folders), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IsleCompanion.Tests;

public static class HeadlessTestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
