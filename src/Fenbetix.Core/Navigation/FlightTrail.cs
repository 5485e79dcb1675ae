using System;

namespace Fenbetix.Core.Navigation;

/// <summary>
/// The vehicle's own ground track, kept in a fixed-capacity ring.
///
/// A sample is taken only once the vehicle has moved at least
/// <see cref="MinSpacingMetres"/> from the last one, and samples older than
/// <see cref="MaxAge"/> relative to a new sample are evicted.
/// </summary>
public sealed class FlightTrail
{
    public const int DefaultCapacity = 2000;
    public const double DefaultMinSpacingMetres = 3.0;

    /// <summary>One session.</summary>
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromMinutes(30);

    private readonly double[] _lat;
    private readonly double[] _lon;
    private readonly DateTimeOffset[] _at;
    private int _head;
    private int _count;

    public FlightTrail(int capacity = DefaultCapacity, TimeSpan? maxAge = null,
        double minSpacingMetres = DefaultMinSpacingMetres)
    {
        // Fewer than two slots is rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 2);
        Capacity = capacity;
        MaxAge = maxAge ?? DefaultMaxAge;
        MinSpacingMetres = minSpacingMetres;
        _lat = new double[capacity];
        _lon = new double[capacity];
        _at = new DateTimeOffset[capacity];
    }

    /// <summary>Samples older than this, measured from a newly added sample, are
    /// evicted.</summary>
    public TimeSpan MaxAge { get; }

    /// <summary>A sample is kept only once the vehicle has moved at least this far
    /// from the last sample.</summary>
    public double MinSpacingMetres { get; }

    public int Capacity { get; }

    public int Count => _count;

    /// <summary>Bumped on every real change, so the canvas can tell "nothing moved"
    /// without comparing positions.</summary>
    public int Version { get; private set; }

    /// <summary>Returns true when a sample was recorded — false when the position is
    /// not finite or the vehicle has barely moved.</summary>
    public bool Add(double latitude, double longitude, DateTimeOffset at)
    {
        if (!double.IsFinite(latitude) || !double.IsFinite(longitude)) return false;

        if (_count > 0)
        {
            // Newest sample's slot, wrapped: head 1998, count 5, capacity 2000 gives slot 2.
            var last = (_head + _count - 1) % Capacity;
            // Spacing is checked before eviction, so a rejected position never evicts anything.
            if (DistanceMetres(_lat[last], _lon[last], latitude, longitude) < MinSpacingMetres)
                return false;
        }

        // Age is measured from the new sample's time, not the clock. Oldest samples sit at head,
        // so eviction stops at the first young one. An earlier timestamp gives a negative age and
        // evicts nothing.
        while (_count > 0 && at - _at[_head] > MaxAge)
        {
            _head = (_head + 1) % Capacity;
            _count--;
        }

        int slot;
        // When full, the oldest slot is overwritten and head advances, so count stays at Capacity.
        if (_count == Capacity)
        {
            slot = _head;
            _head = (_head + 1) % Capacity;
        }
        else
        {
            slot = (_head + _count) % Capacity;
            _count++;
        }

        _lat[slot] = latitude;
        _lon[slot] = longitude;
        _at[slot] = at;
        Version++;
        return true;
    }

    public void Clear()
    {
        // Clearing an empty trail leaves Version alone, so the canvas sees no change. Stale array
        // values stay but are unreachable, since the indexer is bounded by count.
        if (_count == 0) return;
        _head = 0;
        _count = 0;
        Version++;
    }

    /// <summary>Oldest first.</summary>
    public (double Latitude, double Longitude) this[int index]
    {
        get
        {
            // The unsigned cast rejects negative indexes and indexes past count in one comparison.
            if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
            int slot = (_head + index) % Capacity;
            return (_lat[slot], _lon[slot]);
        }
    }

    /// <summary>
    /// Metres between two positions over short horizontal separations, using a local
    /// flat-earth approximation. Longitude is scaled by <c>cos(latitude)</c> or
    /// east-west distances are overstated.
    /// </summary>
    public static double DistanceMetres(double lat1, double lon1, double lat2, double lon2)
    {
        const double metresPerDegreeLatitude = 111_320.0;
        double dy = (lat2 - lat1) * metresPerDegreeLatitude;
        // At 60° latitude cos is 0.5, so 0.001° of longitude is about 55.7 m while 0.001° of
        // latitude is about 111.3 m.
        double dx = (lon2 - lon1) * metresPerDegreeLatitude
            * Math.Cos((lat1 + lat2) * 0.5 * Math.PI / 180.0);
        return Math.Sqrt(dy * dy + dx * dx);
    }
}
