namespace Fenbetix.Core.Settings;

/// <summary>
/// Two-dock tiling of the main shell window: the navigation panel and the side
/// panel each claim one screen edge, so the HUD fills the rest of the window.
/// All values are DIPs. A null width/height means "use the layout default".
/// </summary>
public sealed record ShellLayoutSettings
{
    /// <summary>
    /// Place the navigation panel on the right edge instead of the left.
    /// </summary>
    public bool NavOnRight { get; init; }

    /// <summary>
    /// Place the side panel on the right edge.
    /// </summary>
    public bool SidePanelOnRight { get; init; }

    /// <summary>
    /// Draw the message (status) band above the HUD instead of below it.
    /// </summary>
    public bool MessagesAboveHud { get; init; }

    /// <summary>Width of the docked navigation panel in DIPs. Null = default.</summary>
    public double? NavWidth { get; init; }

    /// <summary>Width of the auxiliary side panel in DIPs. Null = default.</summary>
    public double? SidePanelWidth { get; init; }

    /// <summary>
    /// Height of the HUD in DIPs. Null = default.
    /// </summary>
    public double? HudHeight { get; init; }

    /// <summary>
    /// All flags off, no persisted extents.
    /// </summary>
    public static ShellLayoutSettings Default { get; } = new();
}
