using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Fenbetix.Tests.App.TestAppBuilder))]

namespace Fenbetix.Tests.App;

/// <summary>MainViewModel이 쓰는 Dispatcher를 돌리는 화면 없는 앱.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
