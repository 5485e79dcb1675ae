/*
 * Turns pointer drags and arrow keys on a splitter into start, delta and complete events, and a
 * double-click into a reset request. A pointer press records a window-relative start point and
 * captures the pointer. Moves then report the offset from that start until a release or lost
 * capture ends the drag. ShownRenderGate sends repaints for its owner only while the owner and its
 * recorded visual ancestors are visible. Otherwise it holds one pending repaint until an
 * ancestor's visibility change lets Flush send it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace Fenbetix.Controls;

public sealed class ShellSplitterEventArgs : EventArgs
{
    public ShellSplitterEventArgs(double offset)
    {
        Offset = offset;
    }

    /// <summary>
    /// For a pointer drag this is the total distance from where the drag began, not the change
    /// since the last move. A key press reports one signed step.
    /// </summary>
    public double Offset { get; }
}

[PseudoClasses(":dragging")]
public sealed class ShellSplitter : TemplatedControl
{
    public static readonly StyledProperty<Orientation> OrientationProperty =
        AvaloniaProperty.Register<ShellSplitter, Orientation>(nameof(Orientation), Orientation.Vertical);

    /// <summary>
    /// A non-null value means a pointer drag is in progress. Key handling and the pointer handlers
    /// check it.
    /// </summary>
    private Point? _start;
    /// <summary>
    /// Moves and releases from any other pointer are ignored, so a second pointer cannot drive or
    /// end the drag.
    /// </summary>
    private IPointer? _pointer;

    public ShellSplitter()
    {
        Focusable = true;
    }

    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public event EventHandler? DragStarted;

    public event EventHandler<ShellSplitterEventArgs>? DragDelta;

    public event EventHandler? DragCompleted;

    public event EventHandler? ResetRequested;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        if (e.Handled || !point.Properties.IsLeftButtonPressed)
            return;

        // The second press of a double-click asks for a reset instead of starting a drag.
        if (e.ClickCount > 1)
        {
            ResetRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        // Positions relative to the top-level root stay comparable even if the splitter itself
        // moves while panes resize.
        _start = e.GetPosition(null);
        _pointer = e.Pointer;
        e.Pointer.Capture(this);
        PseudoClasses.Set(":dragging", true);
        DragStarted?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_start is not { } start || !ReferenceEquals(e.Pointer, _pointer))
            return;

        var point = e.GetPosition(null);
        // A vertical splitter separates left and right panes, so only X counts. A start X of 100
        // and a current X of 130 give an offset of 30.
        var offset = Orientation == Orientation.Vertical
            ? point.X - start.X
            : point.Y - start.Y;
        DragDelta?.Invoke(this, new ShellSplitterEventArgs(offset));
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_start is null || !ReferenceEquals(e.Pointer, _pointer))
            return;

        // Finish clears _start before capture is released, so the capture-lost handler that may
        // follow does not complete the drag a second time.
        Finish();
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // A drag that loses capture some other way still ends with DragCompleted.
        if (_start is not null)
            Finish();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Arrow keys are ignored while a pointer drag is active or when modifiers are held.
        if (e.Handled || e.KeyModifiers != KeyModifiers.None || _start is not null)
            return;

        var direction = Orientation == Orientation.Vertical
            ? e.Key switch { Key.Left => -1, Key.Right => 1, _ => 0 }
            : e.Key switch { Key.Up => -1, Key.Down => 1, _ => 0 };
        if (direction == 0)
            return;

        // With no matching double resource, Left on a vertical splitter sends an offset of -16.
        var step = this.TryFindResource("SizeShellSplitterStep", out var value)
                   && value is double d
            ? d
            : 16;
        // The full start, delta and complete sequence lets handlers treat a key step like a
        // finished drag.
        DragStarted?.Invoke(this, EventArgs.Empty);
        DragDelta?.Invoke(this, new ShellSplitterEventArgs(direction * step));
        DragCompleted?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void Finish()
    {
        _start = null;
        _pointer = null;
        PseudoClasses.Set(":dragging", false);
        DragCompleted?.Invoke(this, EventArgs.Empty);
    }
}

internal sealed class ShownRenderGate
{
    private readonly Visual _owner;
    private bool _pending;
    private readonly System.Collections.Generic.List<Visual> _ancestors = new();

    public ShownRenderGate(Visual owner) => _owner = owner;

    public void Invalidate()
    {
        if (IsShown())
        {
            _pending = false;
            _owner.InvalidateVisual();
        }
        else
        {
            _pending = true;
        }
    }

    public void Attach()
    {
        // Unsubscribing first keeps a repeated Attach from subscribing twice.
        Detach();
        // The ancestors are captured at this moment, so after the owner moves in the tree Attach
        // must run again.
        foreach (var ancestor in _owner.GetVisualAncestors())
        {
            ancestor.PropertyChanged += OnAncestorPropertyChanged;
            _ancestors.Add(ancestor);
        }

        // Marking a repaint as pending makes a freshly attached owner draw once, now if shown or
        // later when it becomes shown.
        _pending = true;
        Flush();
    }

    public void Detach()
    {
        foreach (var ancestor in _ancestors)
            ancestor.PropertyChanged -= OnAncestorPropertyChanged;
        _ancestors.Clear();
    }

    public void Flush()
    {
        if (_pending && IsShown())
        {
            _pending = false;
            _owner.InvalidateVisual();
        }
    }

    private void OnAncestorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty)
            Flush();
    }

    /// <summary>
    /// Visibility counts only for the owner and the ancestors recorded by Attach.
    /// </summary>
    private bool IsShown()
    {
        if (!_owner.IsVisible)
            return false;
        foreach (var ancestor in _ancestors)
        {
            if (!ancestor.IsVisible)
                return false;
        }
        return true;
    }
}
