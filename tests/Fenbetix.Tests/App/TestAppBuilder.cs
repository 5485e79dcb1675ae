using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;

[assembly: AvaloniaTestApplication(typeof(Fenbetix.Tests.App.TestAppBuilder))]

namespace Fenbetix.Tests.App;

/// <summary>MainViewModel이 쓰는 Dispatcher를 돌리고 앱의 실제 리소스(App.axaml + 밀도 스타일)를 싣는 화면 없는 앱.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>App.axaml을 그대로 싣되 창·MainViewModel은 만들지 않는다 — 테스트가 직접 만든다.</summary>
    private sealed class TestApp : Fenbetix.App
    {
        /// <summary>
        /// The base is not called, so no window or view model is made. Only the compact density
        /// dictionary is merged, so views find their resources.
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            var density = new Uri("avares://Fenbetix/Styles/Density.Compact.axaml");
            // The constructor argument is only the base URI. Source must also be set for the
            // dictionary to load.
            Resources.MergedDictionaries.Add(new ResourceInclude(density) { Source = density });
        }
    }
}
