using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Fenbetix.Core.Navigation;
using Fenbetix.ViewModels;
using Fenbetix.Views.Navigation;

namespace Fenbetix.Views.Tabs
{
    /// <summary>
    /// Navigation = the primary in-flight workflow. Map with a toolbar on top,
    /// a GPS status card over the map (fix quality + position relative to the
    /// first fix), zoom buttons and a warning banner.
    ///
    /// The map presenter is built when the visual tree attaches and torn down
    /// when it detaches (tab switch, page switch, window close).
    /// </summary>
    public partial class NavigationTab : UserControl
    {
        private VehicleMapPresenter _presenter;
        private bool _attached;

        public NavigationTab()
        {
            InitializeComponent();

            // the page the NavigationTab gets is created after it (page
            // construction order), so watch the context instead of trusting
            // whenever the visual tree happens to attach.
            DataContextChanged += (_, _) => EnsurePresenter();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _attached = true;
            EnsurePresenter();
        }

        private void EnsurePresenter()
        {
            // Both attach and context change call this, and either may come first; build only once
            // both hold. The null check keeps a later context change from creating a second
            // presenter.
            if (_attached && _presenter == null && DataContext is NavigationViewModel nav)
            {
                // tile cache on disk, so the map shows later without internet
                _presenter = new VehicleMapPresenter(nav, MapTileProviders.DefaultCacheRoot());
                MapHost.Child = _presenter.Control;
                nav.IsTabVisible = true;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Cleared so a context change while detached builds nothing.
            _attached = false;
            if (DataContext is NavigationViewModel nav)
                nav.IsTabVisible = false;
            // Take the map control out of the host before the presenter that owns it is disposed.
            MapHost.Child = null;
            _presenter?.Dispose();
            // Reset so the next attach builds a fresh presenter.
            _presenter = null;
        }

        private void OnCenterOnVehicle(object sender, RoutedEventArgs e)
        {
            (DataContext as NavigationViewModel)?.ResumeFollow();
            // Follow is resumed on the view model before the map recenters.
            _presenter?.CenterOnVehicle();
        }

        private void OnZoomIn(object sender, RoutedEventArgs e) => _presenter?.ZoomIn();
        private void OnZoomOut(object sender, RoutedEventArgs e) => _presenter?.ZoomOut();
    }
}
