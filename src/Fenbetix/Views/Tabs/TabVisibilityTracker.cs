using System;
using Avalonia.Controls;
using Fenbetix.ViewModels;

namespace Fenbetix.Views.Tabs;

/// <summary>
/// Activates/suspends a <see cref="LazyView"/> page as the hosting tab view switches in and out of
/// the visual tree (Avalonia only attaches the visible tab's content). Wire from each lightweight
/// tab view's constructor, supplying the relevant VM property getter.
/// </summary>
internal static class TabVisibilityTracker
{
    public static void Track(Control view, Func<object?, LazyView?> select)
    {
        LazyView? current = null;
        var attached = false;

        void Update()
        {
            var next = select(view.DataContext);
            if (ReferenceEquals(next, current))
                return;

            // While detached, only record the page, so it is attached once the view enters the
            // tree; while attached, the old page is detached before the new one is attached.
            if (attached)
            {
                current?.Detach();
                next?.Attach();
            }
            current = next;
        }

        view.DataContextChanged += (_, _) => Update();
        view.AttachedToVisualTree += (_, _) =>
        {
            // Refresh first, so a DataContext change made while detached attaches the current
            // page, not a stale one.
            Update();
            if (attached)
                return; // Avalonia may re-fire within the same attachment; lifecycle is already running.

            attached = true;
            current?.Attach();
        };
        view.DetachedFromVisualTree += (_, _) =>
        {
            // Keeps Attach and Detach paired.
            if (!attached)
                return;

            attached = false;
            current?.Detach();
        };
    }
}
