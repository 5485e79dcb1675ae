namespace Fenbetix.Core.Settings;

/// <summary>Per-strip tri-state overrides: null means "follow the default".</summary>
public sealed record StatusStripSettings
{
    /// <summary>
    /// A null override is left out of the saved file because the store skips nulls when writing.
    /// </summary>
    public bool? Attitude { get; init; }
    public bool? Basics { get; init; }
    public bool? RcInput { get; init; }
    public bool? ServoOutput { get; init; }
}

public sealed record UiSettings
{
    public string? SelectedTab { get; init; }
    /// <summary>
    /// An absent value reads back as false.
    /// </summary>
    public bool HudPanelCollapsed { get; init; }
    public IReadOnlyList<string>? ChartChannels { get; init; }
    public double? ChartTimeWindowSeconds { get; init; }
    public IReadOnlyList<string>? CollapsedCards { get; init; }
}

/// <summary>
/// What restores on the next launch. The (0, 0) center is treated as unset.
/// </summary>
public sealed record NavigationMapSettings(
    double CenterLatitude,
    double CenterLongitude,
    double ZoomLevel,
    string ProviderId,
    bool FollowVehicle,
    bool ProviderChosen = false)
{
    /// <summary>
    /// Derived on every read, so it is never written to the file.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsUsable =>
        double.IsFinite(CenterLatitude) && double.IsFinite(CenterLongitude) &&
        double.IsFinite(ZoomLevel) &&
        CenterLatitude is >= -85.0 and <= 85.0 &&
        CenterLongitude is >= -180.0 and <= 180.0 &&
        ZoomLevel is >= 0.0 and <= 22.0 &&
        !(CenterLatitude == 0.0 && CenterLongitude == 0.0);
}

/// <summary>
/// The last connection the operator chose, restored on reconnect. Null
/// endpoint fields mean "that endpoint kind was never chosen" — absent,
/// never empty strings.
/// </summary>
public sealed record LastConnection(
    string Mode,
    string? TcpHost,
    string? TcpPort,
    string? SerialPort,
    string? SerialBaudRate,
    string? UdpPort = null);

/// <summary>Window geometry saved on close and restored on the next launch.</summary>
public sealed record WindowPlacement(int X, int Y, double Width, double Height, bool IsMaximized)
{
    public const double MinimumSide = 200.0;

    /// <summary>Off-screen or degenerate geometry from another monitor is unusable.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsUsable =>
        Width >= MinimumSide && Height >= MinimumSide &&
        X > -10000 && Y > -10000 &&
        double.IsFinite(Width) && double.IsFinite(Height);
}
