/*
 * Desktop entry point. It builds the Avalonia app and hands App a DesktopLinkFactory, the compact
 * density profile and a DesktopSitlHost whose bundled binary path comes from FENBETIX_SITL_BINARY.
 * It then runs with the classic desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace Fenbetix.Desktop;

/// <summary>데스크톱 진입점(head): App에 링크 팩토리, 밀도 프로파일, SITL 호스트를 주입하고 클래식 데스크톱 수명으로 띄운다.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    /// <summary>
    /// Noto Sans CJK KR is both the default family and the fallback, so Korean text uses one
    /// family.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure(() =>
            {
                var app = new App();
                app.Configure(new DesktopLinkFactory(), DensityProfile.Compact,
                    sitlHost: new DesktopSitlHost(Environment.GetEnvironmentVariable(DesktopSitlHost.BundledBinaryVariable)));
                return app;
            })
            .UsePlatformDetect()
            .With(new FontManagerOptions { DefaultFamilyName = "Noto Sans CJK KR", FontFallbacks = [new FontFallback { FontFamily = "Noto Sans CJK KR" }] })
            .LogToTrace();
}
