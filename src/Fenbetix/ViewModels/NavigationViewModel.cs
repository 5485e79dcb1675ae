/*
 * Keeps the navigation map's state in step with the owner's telemetry. The owner's
 * TelemetryApplied event is routed by channel name: a "gps.lon" sample reads the latest "gps.fix"
 * and "gps.lat", validates them, and records the position into Trail, while other channels refresh
 * the text readouts. Readouts are recomputed only while IsTabVisible is true, and each caches its
 * last shown value so unchanged data raises no property change. Marker and trail changes reach the
 * map through plain events that are checked against the last notified values. Provider, follow
 * mode and view are saved through the owner's Settings, a reconnect resets all position state, and
 * Dispose detaches every handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Abstractions.Telemetry;
using Fenbetix.Core;
using Fenbetix.Core.Navigation;
using Fenbetix.Core.Settings;

namespace Fenbetix.ViewModels;

public sealed partial class NavigationViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Placeholder shown by any readout whose value is missing.
    /// </summary>
    private const string Dash = "—";
    private const string NoFixText = "GPS fix 없음";

    private bool _disposed;
    /// <summary>
    /// The "gps.lon" telemetry row whose IsStale changes drive IsStale here; HookRow keeps at most
    /// one row subscribed at a time.
    /// </summary>
    private TelemetryRowViewModel? _hookedRow;
    /// <summary>
    /// This and the _notified doubles hold what was last sent through MarkerChanged; NotifyMarker
    /// compares against them to skip repeats.
    /// </summary>
    private bool _notifiedHasPosition;
    private bool _notifiedStale;
    private bool _isTabVisible;

    [ObservableProperty]
    private bool _hasPosition;

    [ObservableProperty]
    private bool _isStale;

    [ObservableProperty]
    private bool _followVehicle;

    [ObservableProperty]
    private MapTileProvider _selectedProvider;

    [ObservableProperty]
    private bool _hasLocalPosition;

    /// <summary>
    /// These start as NaN, and NaN equals nothing, so the first non-forced NotifyMarker after a
    /// real position always sees a difference.
    /// </summary>
    private double _notifiedLat = double.NaN;
    private double _notifiedLon = double.NaN;
    private double _notifiedYaw = double.NaN;
    /// <summary>
    /// Last values rendered into text properties, with NaN meaning "nothing shown"; they are
    /// compared through Same so that NaN matches NaN.
    /// </summary>
    private double _shownLat = double.NaN;
    private double _shownLon = double.NaN;
    private double _shownAlt = double.NaN;
    private double _shownSpeed = double.NaN;
    private double _shownFix = double.NaN;
    private double _shownSats = double.NaN;
    private double _shownNorth = double.NaN;
    private double _shownEast = double.NaN;
    private double _shownUp = double.NaN;

    /// <summary>
    /// Holds positions accepted by OnPositionMessage; the bool result of Add decides whether
    /// TrailChanged fires.
    /// </summary>
    public FlightTrail Trail { get; } = new FlightTrail(FlightTrail.DefaultCapacity, null, FlightTrail.DefaultMinSpacingMetres);

    [ObservableProperty]
    private string _noticeText = "GPS fix 없음 — 기체 위치를 모릅니다";

    [ObservableProperty]
    private string _fixText = NoFixText;

    [ObservableProperty]
    private string _satellitesText = Dash;

    [ObservableProperty]
    private string _latitudeText = Dash;

    [ObservableProperty]
    private string _longitudeText = Dash;

    [ObservableProperty]
    private string _altitudeText = Dash;

    [ObservableProperty]
    private string _groundSpeedText = Dash;

    [ObservableProperty]
    private string _localNorthText = Dash;

    [ObservableProperty]
    private string _localEastText = Dash;

    [ObservableProperty]
    private string _localUpText = Dash;

    [ObservableProperty]
    private string _localDistanceText = Dash;

    [ObservableProperty]
    private string _localBearingText = Dash;

    public NavigationViewModel(MainViewModel owner)
    {
        Owner = owner;
        // With no Settings, saved is null and the defaults apply: the first provider, follow on,
        // and no saved view.
        NavigationMapSettings? saved = owner.Settings?.Load().NavigationMap;
        // A stored provider id is honoured only if the user actually chose one. Assigning the
        // field rather than the property skips OnSelectedProviderChanged, so construction writes
        // nothing back to settings.
        _selectedProvider = saved is { ProviderChosen: true }
            ? MapTileProviders.Find(saved.ProviderId)
            : MapTileProviders.All[0];
        _followVehicle = saved?.FollowVehicle ?? true;
        SavedView = saved is { IsUsable: true } ? saved : null;
        owner.TelemetryApplied += OnTelemetryApplied;
        owner.PropertyChanged += OnOwnerPropertyChanged;
        // Runs even though the tab starts hidden, so the texts reflect telemetry the owner already
        // holds.
        RefreshStatus();
    }

    public MainViewModel Owner { get; }

    public NavigationMapSettings? SavedView { get; }

    public IReadOnlyList<MapTileProvider> Providers => MapTileProviders.All;

    public double Latitude { get; private set; }

    public double Longitude { get; private set; }

    public double YawDegrees { get; private set; }

    /// <summary>
    /// Becoming visible catches up the texts and forces a marker notification, because updates were
    /// skipped while hidden; becoming hidden does nothing.
    /// </summary>
    public bool IsTabVisible
    {
        get => _isTabVisible;
        set
        {
            if (_isTabVisible == value)
            {
                return;
            }

            _isTabVisible = value;
            if (value)
            {
                RefreshStatus();
                // force bypasses the duplicate check, so the map gets a marker event even when
                // nothing changed.
                NotifyMarker(true);
            }
        }
    }

    public event Action? MarkerChanged;

    public event Action? TrailChanged;

    public event Action<MapTileProvider>? ProviderChanged;

    public event Action? FollowResumed;

    public void ResumeFollow()
    {
        FollowVehicle = true;
    }

    public static string FormatCoordinate(double latitude, double longitude)
    {
        // Uses the same formatters as the telemetry channels and joins the two results with a
        // comma.
        return TelemetryValueFormat.FormatValue("gps.lat", latitude) + "," + TelemetryValueFormat.FormatValue("gps.lon", longitude);
    }

    /// <summary>
    /// Null when no valid fix is held.
    /// </summary>
    public string? VehicleCoordinateText => HasPosition ? FormatCoordinate(Latitude, Longitude) : null;

    public bool HasTrail => Trail.Count > 0;

    public void ClearTrail()
    {
        if (Trail.Count == 0)
        {
            return;
        }

        Trail.Clear();
        // The event is raised only while the tab is visible.
        if (IsTabVisible)
        {
            TrailChanged?.Invoke();
        }
    }

    public void RememberView(double latitude, double longitude, double zoomLevel)
    {
        // Persists the map centre and zoom that the view reports.
        SaveSettings(s => s with { CenterLatitude = latitude, CenterLongitude = longitude, ZoomLevel = zoomLevel });
    }

    private void SaveSettings(Func<NavigationMapSettings, NavigationMapSettings> change)
    {
        Owner.Settings?.Update(app =>
        {
            // When no navigation section is stored yet, the change is applied to a default centred
            // at 36.5, 127.8, zoom 7, using the current provider and follow flag, with
            // ProviderChosen false.
            NavigationMapSettings current = app.NavigationMap
                ?? new NavigationMapSettings(36.5, 127.8, 7, SelectedProvider.Id, FollowVehicle, false);
            return app with { NavigationMap = change(current) };
        });
    }

    /// <summary>
    /// Generated hook that runs only when FollowVehicle actually changes, so ResumeFollow has an
    /// effect only if following was off.
    /// </summary>
    partial void OnFollowVehicleChanged(bool value)
    {
        SaveSettings(s => s with { FollowVehicle = value });
        if (value)
        {
            FollowResumed?.Invoke();
        }
    }

    /// <summary>
    /// ProviderChanged is raised before the choice is saved.
    /// </summary>
    partial void OnSelectedProviderChanged(MapTileProvider value)
    {
        ProviderChanged?.Invoke(value);
        SaveSettings(s => s with { ProviderId = value.Id, ProviderChosen = true });
    }

    private void OnTelemetryApplied(TelemetrySample sample)
    {
        if (_disposed)
        {
            return;
        }

        // Unlisted channels are ignored. Only "gps.lon" triggers a position update, so a new
        // latitude is picked up when the next longitude sample arrives.
        switch (sample.Channel)
        {
            case "gps.lon":
                OnPositionMessage(sample);
                return;
            case "att.yaw":
                // Yaw is tracked even while hidden, so the heading is current when the tab is
                // shown.
                if (YawDegrees != sample.Value)
                {
                    YawDegrees = sample.Value;
                    NotifyMarker(false);
                }
                return;
            case "pos.n":
            case "pos.e":
            case "pos.up":
                // Once set by any local sample, this stays true until the next connect resets it.
                HasLocalPosition = true;
                if (IsTabVisible)
                {
                    RefreshLocalPosition();
                }
                return;
            case "gps.fix":
            case "hud.alt":
            case "gps.sats":
            case "hud.groundspeed":
                if (IsTabVisible)
                {
                    RefreshStatus();
                }
                return;
        }
    }

    private void OnPositionMessage(TelemetrySample lonSample)
    {
        // Called on every position message; HookRow returns early for the same instance and
        // rewires if the owner's row object changed.
        HookRow(Owner.FindTelemetryRow("gps.lon"));
        // The lookup result is not checked; whatever fix value it yields is passed to IsValid.
        Owner.TryGetTelemetry("gps.fix", out double fix);
        bool valid = Owner.TryGetTelemetry("gps.lat", out double lat) && GpsPosition.IsValid(fix, lat, lonSample.Value);
        // An invalid sample leaves Latitude and Longitude at their last valid values, but
        // HasPosition turns false so the readouts hide them.
        if (valid)
        {
            Latitude = lat;
            Longitude = lonSample.Value;
            IsStale = false;
            // The trail grows even while hidden; only the event depends on visibility.
            if (Trail.Add(lat, lonSample.Value, lonSample.ReceivedAt) && IsTabVisible)
            {
                TrailChanged?.Invoke();
            }
        }

        HasPosition = valid;
        if (IsTabVisible)
        {
            RefreshStatus();
        }

        // NotifyMarker checks visibility itself, so it is called unconditionally.
        NotifyMarker(false);
    }

    private void HookRow(TelemetryRowViewModel? row)
    {
        if (ReferenceEquals(row, _hookedRow))
        {
            return;
        }

        if (_hookedRow != null)
        {
            _hookedRow.PropertyChanged -= OnRowPropertyChanged;
        }

        _hookedRow = row;
        if (row != null)
        {
            row.PropertyChanged += OnRowPropertyChanged;
        }
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsStale" && sender is TelemetryRowViewModel row)
        {
            // Staleness is reported only when there is a position to be stale.
            IsStale = HasPosition && row.IsStale;
            RefreshNotice();
            NotifyMarker(false);
        }
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "IsConnected")
        {
            return;
        }

        // A new connection clears everything from the previous session. The _shown caches are
        // reset together with the texts they mirror, because RefreshStatus may not run while
        // hidden.
        if (Owner.IsConnected)
        {
            Trail.Clear();
            HookRow(null);
            HasPosition = false;
            IsStale = false;
            Latitude = 0;
            Longitude = 0;
            _shownLat = _shownLon = double.NaN;
            LatitudeText = LongitudeText = Dash;
            HasLocalPosition = false;
            _shownNorth = _shownEast = _shownUp = double.NaN;
            // Passing all nulls produces the empty local readouts.
            ApplyLocalTexts(LocalPositionReadout.Format(null, null, null));
            if (IsTabVisible)
            {
                RefreshStatus();
                TrailChanged?.Invoke();
            }

            NotifyMarker(false);
            return;
        }

        // On disconnect, the last known position is kept but marked stale.
        if (HasPosition)
        {
            IsStale = true;
            RefreshNotice();
            NotifyMarker(false);
        }
    }

    private void RefreshNotice()
    {
        // Empty when a fresh position is held.
        NoticeText = !HasPosition ? "GPS fix 없음 — 기체 위치를 모릅니다" : IsStale ? "위치 오래됨" : string.Empty;
    }

    private void RefreshStatus()
    {
        RefreshNotice();

        bool hasFix = Owner.TryGetTelemetry("gps.fix", out double fix);
        // Example: if "gps.fix" is missing on two refreshes, NaN matches NaN and FixText is not
        // rewritten.
        if (!Same(hasFix ? fix : double.NaN, _shownFix))
        {
            _shownFix = hasFix ? fix : double.NaN;
            FixText = hasFix ? GpsPosition.FixText(fix) : NoFixText;
        }

        bool hasSats = Owner.TryGetTelemetry("gps.sats", out double sats);
        if (!Same(hasSats ? sats : double.NaN, _shownSats))
        {
            _shownSats = hasSats ? sats : double.NaN;
            // Whole-number formatting rounds, so 11.6 satellites shows as "12".
            SatellitesText = hasSats ? sats.ToString("0", CultureInfo.InvariantCulture) : Dash;
        }

        bool hasAlt = Owner.TryGetTelemetry("hud.alt", out double alt);
        if (!Same(hasAlt ? alt : double.NaN, _shownAlt))
        {
            _shownAlt = hasAlt ? alt : double.NaN;
            // For example, 123.456 is shown as "123.5 m".
            AltitudeText = hasAlt ? string.Create(CultureInfo.InvariantCulture, $"{alt:0.0} m") : Dash;
        }

        bool hasSpeed = Owner.TryGetTelemetry("hud.groundspeed", out double speed);
        if (!Same(hasSpeed ? speed : double.NaN, _shownSpeed))
        {
            _shownSpeed = hasSpeed ? speed : double.NaN;
            GroundSpeedText = hasSpeed ? string.Create(CultureInfo.InvariantCulture, $"{speed:0.0} m/s") : Dash;
        }

        // NaN stands for "no position" so that switching between hidden and shown coordinates
        // compares correctly against the cache.
        double lat = HasPosition ? Latitude : double.NaN;
        double lon = HasPosition ? Longitude : double.NaN;
        if (!Same(lat, _shownLat) || !Same(lon, _shownLon))
        {
            _shownLat = lat;
            _shownLon = lon;
            LatitudeText = HasPosition ? lat.ToString("0.0000000", CultureInfo.InvariantCulture) : Dash;
            LongitudeText = HasPosition ? lon.ToString("0.0000000", CultureInfo.InvariantCulture) : Dash;
        }

        RefreshLocalPosition();
    }

    /// <summary>
    /// Leaves the local readouts untouched until some pos.* sample has arrived.
    /// </summary>
    private void RefreshLocalPosition()
    {
        if (!HasLocalPosition)
        {
            return;
        }

        // Missing components become NaN, and LocalPositionReadout.Format decides how they are
        // shown.
        double north = Owner.TryGetTelemetry("pos.n", out double n) ? n : double.NaN;
        double east = Owner.TryGetTelemetry("pos.e", out double e) ? e : double.NaN;
        double up = Owner.TryGetTelemetry("pos.up", out double u) ? u : double.NaN;
        if (Same(north, _shownNorth) && Same(east, _shownEast) && Same(up, _shownUp))
        {
            return;
        }

        _shownNorth = north;
        _shownEast = east;
        _shownUp = up;
        ApplyLocalTexts(LocalPositionReadout.Format(north, east, up));
    }

    private void ApplyLocalTexts(LocalPositionTexts texts)
    {
        LocalNorthText = texts.North;
        LocalEastText = texts.East;
        LocalUpText = texts.Up;
        LocalDistanceText = texts.Distance;
        LocalBearingText = texts.Bearing;
    }

    /// <summary>
    /// Needed because NaN never equals NaN; with plain equality, a value that is still missing
    /// would count as changed on every refresh.
    /// </summary>
    private static bool Same(double a, double b)
    {
        return a == b || (double.IsNaN(a) && double.IsNaN(b));
    }

    /// <summary>
    /// While hidden, nothing is sent and the _notified fields are left as they are, which is why
    /// showing the tab forces a notification.
    /// </summary>
    private void NotifyMarker(bool force)
    {
        if (!IsTabVisible)
        {
            return;
        }

        // Skips the event when no position was ever notified and none exists now, since there is
        // no marker to add or remove.
        if (!force && !HasPosition && !_notifiedHasPosition)
        {
            return;
        }

        if (!force
            && HasPosition == _notifiedHasPosition
            && IsStale == _notifiedStale
            && Latitude == _notifiedLat
            && Longitude == _notifiedLon
            && YawDegrees == _notifiedYaw)
        {
            return;
        }

        _notifiedHasPosition = HasPosition;
        _notifiedStale = IsStale;
        _notifiedLat = Latitude;
        _notifiedLon = Longitude;
        _notifiedYaw = YawDegrees;
        MarkerChanged?.Invoke();
    }

    /// <summary>
    /// Safe to call repeatedly; after the first call, OnTelemetryApplied also returns early.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Owner.TelemetryApplied -= OnTelemetryApplied;
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
        // Unsubscribes from the hooked telemetry row.
        HookRow(null);
    }
}
