namespace Fenbetix.Core.Calibration;

/// <summary>
/// Records each channel's lowest, trim and highest values while the sticks are
/// moved, then turns them into the values the flight controller keeps as
/// <c>RC i_MIN/TRIM/MAX</c>.
/// </summary>
public sealed class RadioCalibration
{
	/// <summary>
	/// The lowest pulse width, in microseconds, a calibrated channel may show.
	/// </summary>
	public const int MinPlausiblePwm = 800;
	/// <summary>The highest pulse width, in microseconds, a calibrated channel
	/// may show.</summary>
	public const int MaxPlausiblePwm = 2200;
	/// <summary>
	/// Two calibrations that differ by less than this measure nothing: the
	/// sticks were not moved.
	/// </summary>
	public const int MinimumTravel = 300;

	private readonly int[] _min;
	private readonly int[] _max;
	private readonly int[] _trim;
	private readonly bool[] _seen;

	public RadioCalibration(int channelCount)
	{
		// Channels are numbered 1 to channelCount; a count below 1 throws.
		ArgumentOutOfRangeException.ThrowIfLessThan(channelCount, 1);
		ChannelCount = channelCount;
		_min = new int[channelCount];
		_max = new int[channelCount];
		_trim = new int[channelCount];
		_seen = new bool[channelCount];
	}

	public int ChannelCount { get; }
	public bool CenterCaptured { get; private set; }

	/// <summary>
	/// Latches the current values as each channel's centre. Channels the radio
	/// does not drive are left without a reading and reported as such.
	/// </summary>
	public void CaptureCenter(IReadOnlyDictionary<int, int> current)
	{
		// Dictionary keys are 1-based channel numbers; array index i holds channel i + 1.
		for (var i = 0; i < ChannelCount; i++)
		{
			if (current.TryGetValue(i + 1, out var pwm))
			{
				// Min and max start at the centre, so Observe only widens the range around it.
				_trim[i] = _min[i] = _max[i] = pwm;
				_seen[i] = true;
			}
			else
				_seen[i] = false;
		}
		CenterCaptured = true;
	}

	public void Observe(int channel, int value)
	{
		// Values before a centre capture, or for channels outside 1 to ChannelCount, are dropped.
		if (!CenterCaptured || channel < 1 || channel > ChannelCount)
			return;
		var i = channel - 1;
		if (!_seen[i])
		{
			// A channel that was absent at the recording opens the range here
			// instead of dragging the centre down to zero later.
			_min[i] = _max[i] = value;
			// A zero trim marks the centre as unknown, and Validate rejects the channel for it.
			_trim[i] = 0;
			_seen[i] = true;
			return;
		}
		if (value < _min[i]) _min[i] = value;
		if (value > _max[i]) _max[i] = value;
	}

	public IReadOnlyList<RadioChannelResult> Results()
	{
		var results = new RadioChannelResult[ChannelCount];
		for (var i = 0; i < ChannelCount; i++)
			results[i] = new RadioChannelResult(i + 1, _min[i], _trim[i], _max[i], Validate(i));
		return results;
	}

	/// <summary>
	/// The parameter writes that store the results. Invalid channels are
	/// left alone.
	/// </summary>
	public IReadOnlyList<(string Name, double Value)> ParameterWrites()
	{
		var writes = new List<(string Name, double Value)>();
		// Only valid channels are written, three writes each: channel 3 gives RC3_MIN, RC3_TRIM
		// and RC3_MAX.
		foreach (var result in Results().Where(r => r.IsValid))
		{
			writes.Add(($"RC{result.Channel}_MIN", result.Min));
			writes.Add(($"RC{result.Channel}_TRIM", result.Trim));
			writes.Add(($"RC{result.Channel}_MAX", result.Max));
		}
		return writes;
	}

	/// <summary>
	/// Returns null when valid, otherwise the first failing reason. Checks run in this order, so a
	/// missing centre is reported before any range fault.
	/// </summary>
	private string? Validate(int i)
	{
		if (!CenterCaptured) return "중립을 기록하지 않았습니다";
		if (!_seen[i]) return "값이 들어오지 않았습니다";
		if (_trim[i] == 0) return "중립 기록 때 값이 없어 중립을 모릅니다";
		if (_min[i] < MinPlausiblePwm || _max[i] > MaxPlausiblePwm)
			return $"범위가 {MinPlausiblePwm}~{MaxPlausiblePwm}µs를 벗어납니다";
		// A channel that only moved between 1400 and 1600 has 200 µs of travel, under 300, and
		// fails here.
		if (_max[i] - _min[i] < MinimumTravel)
			return "움직이지 않았습니다";
		if (_trim[i] < _min[i] || _trim[i] > _max[i])
			return "중립이 최소~최대 밖입니다";
		return null;
	}
}
