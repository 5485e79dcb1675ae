namespace Fenbetix.Core.Layout;

/// <summary>
/// The areas of the main window's shell.
/// </summary>
public enum ShellSlot { Nav, NavSplitter, Side, SideSplitter, Content }
