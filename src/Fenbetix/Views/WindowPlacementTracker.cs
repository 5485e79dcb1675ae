using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Fenbetix.Core.Settings;

namespace Fenbetix.Views;

/// <summary>
/// Hosts the window placement tracker — <see cref="Attach"/> must run before
/// InitializeComponent so the remembered size is applied before the window shows.
/// </summary>
public sealed class WindowPlacementTracker
{
    private readonly Window _window;
    private readonly AppSettingsStore _store;
    private PixelPoint _normalPosition;
    private Size _normalSize;

    private WindowPlacementTracker(Window window, AppSettingsStore store)
    {
        _window = window;
        _store = store;
        // Start from the window's current bounds so Save has values even if no Normal-state
        // position or size event arrives.
        _normalPosition = window.Position;
        _normalSize = new Size(window.Width, window.Height);
    }

    /// <summary>Must be called on the window BEFORE InitializeComponent (size is applied from
    /// the XAML-declared width/height at initialization); position can be applied later.</summary>
    public static void Attach(Window window, AppSettingsStore store)
    {
        var tracker = new WindowPlacementTracker(window, store);
        tracker.Restore(store.Load().Window);

        window.PositionChanged += (_, e) =>
        {
            // Only Normal-state moves count, so closing while maximized saves the restore bounds
            // rather than the maximized ones.
            if (window.WindowState == WindowState.Normal)
                tracker._normalPosition = e.Point;
        };
        window.GetObservable(TopLevel.ClientSizeProperty).Subscribe(new SizeObserver(size =>
        {
            // Zero-sized reports are skipped, so they never replace the remembered size.
            if (window.WindowState == WindowState.Normal && size.Width > 0 && size.Height > 0)
                tracker._normalSize = size;
        }));
        window.Closed += (_, _) => tracker.Save();
    }

    /// <summary>Apply a remembered placement, but only if its position is still on-screen
    /// (the monitor it was on might be unplugged or rearranged). Size applies regardless —
    /// it is a real layout preference even if the position has to fall back to defaults.</summary>
    private void Restore(WindowPlacement? saved)
    {
        if (saved is null || !saved.IsUsable)
            return;

        _window.Width = saved.Width;
        _window.Height = saved.Height;
        _normalSize = new Size(saved.Width, saved.Height);

        var position = new PixelPoint(saved.X, saved.Y);
        // A saved position that is off every screen is not applied, and the XAML startup location
        // stays in effect.
        if (IsOnSomeScreen(position, saved))
        {
            // Manual is needed, or the startup location would override the Position set below.
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
            _window.Position = position;
            _normalPosition = position;
        }

        if (saved.IsMaximized)
            _window.Opened += (_, _) => _window.WindowState = WindowState.Maximized;
    }

    /// <summary>Needs at least one pixel of the window's top area on a screen — a window
    /// whose saved position is entirely off every screen gets pulled back to the primary.</summary>
    private bool IsOnSomeScreen(PixelPoint position, WindowPlacement saved)
    {
        try
        {
            // The probe is 60 px right of and 15 px below the top-left corner. A saved (-100, 20)
            // probes (-40, 35), which misses a screen starting at x = 0.
            var probe = new PixelPoint(position.X + 60, position.Y + 15);
            return _window.Screens.All.Any(s => s.WorkingArea.Contains(probe));
        }
        catch (Exception)
        {
            // If the screen query fails, treat the position as off-screen so the window falls back
            // to its defaults.
            return false;
        }
    }

    private void Save()
    {
        _store.Update(s => s with
        {
            Window = new WindowPlacement(
                _normalPosition.X, _normalPosition.Y,
                _normalSize.Width, _normalSize.Height,
                _window.WindowState == WindowState.Maximized),
        });
    }

    private sealed class SizeObserver : IObserver<Size>
    {
        private readonly Action<Size> _onNext;

        public SizeObserver(Action<Size> onNext) => _onNext = onNext;

        public void OnNext(Size value) => _onNext(value);

        public void OnCompleted() { }

        public void OnError(Exception error) { }
    }
}
