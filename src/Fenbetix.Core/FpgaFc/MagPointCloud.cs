namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// Fixed-capacity (default 3000) recording cloud of 3D magnetometer vectors. When full, a new
/// point overwrites the oldest. The bounding box used for center/radius is extended by every
/// added point and only reset by <see cref="Clear"/>. No rendering or UI logic here.
/// </summary>
public sealed class MagPointCloud
{
    public const int DefaultCapacity = 3000;

    private readonly MagVector[] _points;
    private int _start;
    private double _minX = double.PositiveInfinity, _minY = double.PositiveInfinity, _minZ = double.PositiveInfinity;
    private double _maxX = double.NegativeInfinity, _maxY = double.NegativeInfinity, _maxZ = double.NegativeInfinity;

    public MagPointCloud(int capacity = DefaultCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _points = new MagVector[capacity];
    }

    /// <summary>Fixed storage capacity.</summary>
    public int Capacity => _points.Length;

    /// <summary>Number of currently recorded points.</summary>
    public int Count { get; private set; }

    /// <summary>Increases on every modification; lets the canvas detect a "new data" edge.</summary>
    public int Version { get; private set; }

    /// <summary>Point by age index (0 = oldest).</summary>
    public MagVector this[int index]
    {
        get
        {
            // The uint cast turns a negative index into a huge value, so one comparison rejects
            // both ends. Example: capacity 3 after 4 adds gives _start = 1, so index 0 reads slot
            // 1.
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)index, (uint)Count);
            return _points[(_start + index) % _points.Length];
        }
    }

    /// <summary>Bounding box center (= magnetometer "zero"). Origin if there are no points.</summary>
    public MagVector Center =>
        Count == 0 ? default : new((_minX + _maxX) / 2, (_minY + _maxY) / 2, (_minZ + _maxZ) / 2);

    /// <summary>Normalization radius = half the maximum dimension of the bounding box.</summary>
    public double Radius =>
        Count == 0 ? 0 : Math.Max(_maxX - _minX, Math.Max(_maxY - _minY, _maxZ - _minZ)) / 2;

    /// <summary>Adds a sample and extends the bounding box. False if the sample is zero or non-finite.</summary>
    public bool Add(MagVector sample)
    {
        // Rejected samples leave Count, the box and Version unchanged.
        if (sample.IsZero || !double.IsFinite(sample.X) || !double.IsFinite(sample.Y) || !double.IsFinite(sample.Z))
            return false;

        // While the buffer is filling, _start stays put and slots fill in order. Once full, the
        // oldest slot is overwritten and _start advances, so age index 0 is always the oldest
        // stored point.
        if (Count < _points.Length) { _points[(_start + Count) % _points.Length] = sample; Count++; }
        else { _points[_start] = sample; _start = (_start + 1) % _points.Length; } // overwrite the oldest

        // The box only grows. Points dropped by overwriting still count toward Center and Radius
        // until Clear.
        _minX = Math.Min(_minX, sample.X); _minY = Math.Min(_minY, sample.Y); _minZ = Math.Min(_minZ, sample.Z);
        _maxX = Math.Max(_maxX, sample.X); _maxY = Math.Max(_maxY, sample.Y); _maxZ = Math.Max(_maxZ, sample.Z);
        Version++;
        return true;
    }

    /// <summary>Resets the cloud (recording complete, start over). Does not undo the applied calibration.</summary>
    public void Clear()
    {
        // Old array entries are left in place but become unreachable, because the indexer checks
        // Count.
        Count = 0;
        _start = 0;
        // The infinities make the first Add set both min and max to that sample.
        _minX = _minY = _minZ = double.PositiveInfinity;
        _maxX = _maxY = _maxZ = double.NegativeInfinity;
        Version++;
    }
}
