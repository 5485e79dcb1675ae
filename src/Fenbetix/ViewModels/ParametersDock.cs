using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.ViewModels;

/// <summary>파라미터 표 한 줄.</summary>
public sealed partial class ParameterRowViewModel : ObservableObject
{
    /// <summary>
    /// A null FileValue means the file has no value for this name. FileText is then empty and
    /// DiffersFromFile is false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileText))]
    [NotifyPropertyChangedFor(nameof(DiffersFromFile))]
    private double? _fileValue;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModified))]
    [NotifyPropertyChangedFor(nameof(IsAtDefault))]
    [NotifyPropertyChangedFor(nameof(ShowSwitch))]
    [NotifyPropertyChangedFor(nameof(ShowNumberEditor))]
    [NotifyPropertyChangedFor(nameof(HasUnexpectedBooleanValue))]
    [NotifyPropertyChangedFor(nameof(NumberEditorTip))]
    private double _value;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsModified))]
    [NotifyPropertyChangedFor(nameof(HasParseError))]
    [NotifyPropertyChangedFor(nameof(ShowSwitch))]
    [NotifyPropertyChangedFor(nameof(ShowNumberEditor))]
    [NotifyPropertyChangedFor(nameof(IsOn))]
    [NotifyPropertyChangedFor(nameof(RangeWarning))]
    [NotifyPropertyChangedFor(nameof(IsOutsideRecommended))]
    [NotifyPropertyChangedFor(nameof(SelectedValueOption))]
    private string _editText;

    /// <summary>
    /// This is set only by ApplyWriteResult and stays as it is until the next confirmed write.
    /// </summary>
    [ObservableProperty]
    private bool _wasAdjustedByFc;

    /// <summary>로드(읽기) 시점 값.</summary>
    public double OriginalValue { get; }

    /// <summary>로드 시점 값의 표시 글자.</summary>
    public string OriginalText => Format(OriginalValue);

    /// <summary>로드 시점과 화면 값이 다른지.</summary>
    public bool DiffersFromOriginal => !AreEqual(Value, OriginalValue);

    /// <summary>파일에 적힌 값의 표시 글자(없으면 빈 글자).</summary>
    public string FileText => FileValue is { } v ? Format(v) : "";

    /// <summary>파일 값이 있고 화면 값과 다른지.</summary>
    public bool DiffersFromFile => FileValue is { } v && !AreEqual(v, Value);

    /// <summary>편집칸을 로드 시점 값으로 되돌린다.</summary>
    public void ResetEditToOriginal()
    {
        // Read-only rows never change their edit text, and the same holds for every reset below.
        if (!Descriptor.IsReadOnly)
            EditText = Format(OriginalValue);
    }

    /// <summary>편집칸을 지금 FC 값으로 되돌린다.</summary>
    public void DiscardEdit()
    {
        if (!Descriptor.IsReadOnly)
            EditText = Format(Value);
    }

    /// <summary>편집칸을 파일 값으로 채운다 — 파일 값이 없으면 아무 일도 하지 않는다. FC에 쓰는 일은 하지 않는다.</summary>
    public bool ApplyFileValueToEdit()
    {
        // Returns false when nothing was filled in, because the row is read-only or has no file
        // value.
        if (Descriptor.IsReadOnly || FileValue is not { } file) return false;
        EditText = Format(file);
        return true;
    }

    public ParameterRowViewModel(ParameterReading reading, string description, ParameterDetails? details = null)
    {
        Descriptor = reading.Descriptor;
        IsBoolean = BooleanParameters.IsBoolean(reading.Descriptor.Name);
        // A null description becomes the empty string.
        Description = description ?? string.Empty;
        Details = details;
        // With no details there are no value options and no bit boxes.
        ValueOptions = details?.Values ?? [];
        BitOptions = [.. (details?.Bits ?? []).Select(b => new ParameterBitViewModel(this, b))];
        // 이름 또는 제목·설명에 낀 글자로 찾는다 — 펌웨어가 제목을 주지 않은 이름도 찾을 수 있게.
        SearchText = details is null ? null : details.Title + " " + details.Summary;
        Value = reading.Value;
        OriginalValue = reading.Value;
        ReadAt = reading.ReadAt;
        // EditText is assigned last because its change hook walks BitOptions, which must already
        // exist. Starting from the read value also makes the row start out unmodified.
        EditText = Format(reading.Value);
    }

    /// <summary>가져온 시각. 쓰기에 성공하면 그 시점으로 갈린다.</summary>
    public DateTimeOffset ReadAt { get; private set; }

    /// <summary>지금 FC 값과 가져온 시각으로 된 읽음 기록.</summary>
    public ParameterReading ToReading() => new(Descriptor, Value, ReadAt);

    /// <summary>켬/끔 스위치로 보여 주는 파라미터인지.</summary>
    public bool IsBoolean { get; }

    /// <summary>켬/끔 파라미터이고 FC 값과 편집값이 모두 켬/끔 값이면 스위치로 보여 준다 — 아니면 숫자칸으로.</summary>
    public bool ShowSwitch => IsBoolean && IsEditable && BooleanParameters.IsOnOffValue(Value)
        && TryParseEdit(out var e) && BooleanParameters.IsOnOffValue(e);

    /// <summary>위 스위치를 띄우지 않을 때만 보이는 숫자칸 — 스위치와 한 줄에서 겹치지 않도록.</summary>
    public bool ShowNumberEditor => !ShowSwitch;

    /// <summary>편집칸 값이 켬(1)인지.</summary>
    public bool IsOn
    {
        // The comparison is at float precision, so a parsed value that rounds to 1f also counts as
        // on.
        get => TryParseEdit(out var v) && (float)v == 1f;
        set
        {
            // Skipping the write when the state already matches keeps a switch binding echo from
            // rewriting text such as "1.0" to "1".
            if (Descriptor.IsReadOnly || value == IsOn) return;
            EditText = value ? "1" : "0";
        }
    }

    /// <summary>켬/끔인 줄 알았는데 다른 값이 온 경우 — 그냥 지나치지 않도록 일러 준다.</summary>
    public bool HasUnexpectedBooleanValue => IsBoolean && !BooleanParameters.IsOnOffValue(Value);

    /// <summary>뜻밖의 값이라 숫자칸으로 보일 때, 왜 스위치가 아닌지 적은 안내.</summary>
    public string? NumberEditorTip => HasUnexpectedBooleanValue
        ? $"{Name}은 켬(1)/끔(0) 파라미터인데 FC 값이 {ValueText}입니다. 뜻밖의 값이라 스위치 대신 숫자로 보입니다."
        : null;

    public string SwitchAutomationName => $"{Name} 켬/끔";

    /// <summary>이 줄의 정의.</summary>
    public ParameterDescriptor Descriptor { get; }

    public string Name => Descriptor.Name;
    public string Group => Descriptor.Group;

    /// <summary>표에 보여 주는 설명.</summary>
    public string Description { get; }

    public bool IsReadOnly => Descriptor.IsReadOnly;

    /// <summary>바꿀 수 있는 칸인지.</summary>
    public bool IsEditable => !Descriptor.IsReadOnly;

    /// <summary>보여만 주는 칸인 까닭 — 편집칸 대신 보여 준다.</summary>
    public string ReadOnlyReason => Descriptor.IsReadOnly
        ? (ReadOnlyParameters.ReasonOf(Name) is { Length: > 0 } reason ? reason : "읽기 전용")
        : string.Empty;

    /// <summary>표에 보이는 값의 범위 — 보드가 정한 범위가 우선이고, 없으면 문서의 권장 범위.</summary>
    public string RangeText
    {
        get
        {
            // Board limits print with at most three decimals. The documented recommended range is
            // used only when the board gives neither limit.
            if (Descriptor.Minimum is { } lo && Descriptor.Maximum is { } hi) return $"{lo:0.###} ~ {hi:0.###}";
            if (Descriptor.Minimum is { } min) return $"≥ {min:0.###}";
            if (Descriptor.Maximum is { } max) return $"≤ {max:0.###}";
            if (Details?.RecommendedRangeText is { } recommended) return $"권장 {recommended}";
            return "범위 모름";
        }
    }

    /// <summary>펌 문서화 세부 정보(없으면 null).</summary>
    public ParameterDetails? Details { get; }

    /// <summary>펌 문서화 제목·설명이 있는지 — 이름과 표에 나온 설명만 있으면 펼칠 내용이 없다.</summary>
    public bool HasDetails => Details is { } d && (d.Title is not null || d.Description is not null || d.Summary is not null);

    /// <summary>펌 문서에 적힌 제목(없으면 빈 글자).</summary>
    public string Title => Details?.Title ?? string.Empty;

    /// <summary>펌 문서에 적힌 자세한 설명 — 없으면 표의 설명.</summary>
    public string DetailText => Details?.Description ?? Description;

    /// <summary>그룹의 펌 문서화 제목과 그룹 이름 — 제목이 없으면 그룹 이름만.</summary>
    public string GroupText => Details?.GroupTitle is { } title ? $"{title} ({Group})" : Group;
    public string? UnitText => Descriptor.Unit;

    /// <summary>펌 문서에 적힌 권장 범위 — 보드가 정한 범위를 대체하지 않는다. "모름"은 문서에 없다는 뜻.</summary>
    public string RecommendedRangeText
        => Details?.RecommendedRangeText is { } r
            ? (Details.Increment is { } inc ? $"{r} (단계 {inc.ToString(System.Globalization.CultureInfo.InvariantCulture)})" : r)
            : "모름";

    /// <summary>어디에 쓰이는지(펌 문서화).</summary>
    public string? AppliesText => Details?.Applies
        ?? (Details?.RebootRequired == true ? "재부팅 후" : "모름");

    /// <summary>비행 중(시동 중) 바꿔도 되는지(펌 문서화) — 문서에 없으면 이름으로 짚은 개별 선언으로 채운다.</summary>
    public string FlightTunableText
        => (Details?.FlightTunable ?? FlightTunableParameters.IsTunableWhileArmed(Name)) ? "가능" : "불가(시동 해제 후)";

    /// <summary>ArduPilot 호환.</summary>
    public string CompatText => Details?.ArdupilotCompat ?? string.Empty;

    /// <summary>펌 문서화 주석.</summary>
    public string NoteText => Details?.Note ?? string.Empty;

    /// <summary>함께 볼 파라미터 이름.</summary>
    public IReadOnlyList<string> SeeAlso => Details?.SeeAlso ?? [];

    /// <summary>함께 볼 파라미터가 있는지.</summary>
    public bool HasSeeAlso => SeeAlso.Count > 0;

    /// <summary>검색창이 이름 말고도 더 찾는 글자 — 펌웨어가 준 제목과 설명.</summary>
    public string? SearchText { get; }

    /// <summary>펌이 문서화한 이름의 값별 의미(있으면).</summary>
    public IReadOnlyList<ParameterValueOption> ValueOptions { get; }

    /// <summary>값별 의미가 있고 편집칸인지(읽기 전용에서는 표시만).</summary>
    public bool HasValueOptions => ValueOptions.Count > 0 && IsEditable;

    /// <summary>편집칸 값에 맞는 값의 뜻 — 상자로 고르면 그 값이 편집칸에 적힌다.</summary>
    public ParameterValueOption? SelectedValueOption
    {
        // There is no selection when the text does not parse.
        get => TryParseEdit(out var v) ? Details?.OptionFor(v) : null;
        // A null selection, such as a cleared combo box, never wipes the edit text.
        set { if (value is not null && IsEditable) EditText = Format(value.Value); }
    }

    /// <summary>펌이 문서화한 비트 플래그(없으면 비어 있음).</summary>
    public IReadOnlyList<ParameterBitViewModel> BitOptions { get; }

    /// <summary>비트 칸이 있는지.</summary>
    public bool HasBitOptions => BitOptions.Count > 0;

    /// <summary>지금 편집칸의 값이 문서화된 권장 범위를 벗어나는지 — 어긋나면 설명을, 맞으면 빈 글자. UI는 표시만 하고 막지 않는다.</summary>
    public string RangeWarning
        => Details is { } d && TryParseEdit(out var v) ? d.RangeWarning(v) ?? string.Empty : string.Empty;

    /// <summary>편집칸의 값이 권장 범위를 벗어나는지.</summary>
    public bool IsOutsideRecommended => RangeWarning.Length > 0;

    /// <summary>편집칸의 비트 값에서 이 비트를 켜거나 끈다(상자가 부른다).</summary>
    internal void SetBit(int bit, bool on)
    {
        // Nothing changes when the row is read-only, the text does not parse, or the value is
        // negative, fractional or at least BitsLimit. This keeps the int cast from dropping bits.
        if (!IsEditable || !TryParseEdit(out var v) || v < 0 || v != Math.Floor(v) || v >= BitsLimit) return;
        int value = (int)v;
        value = on ? value | (1 << bit) : value & ~(1 << bit);
        EditText = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>편집칸의 비트 값에 이 비트가 있는지.</summary>
    internal bool HasBit(int bit) =>
        TryParseEdit(out var v) && v >= 0 && v == Math.Floor(v) && v < BitsLimit && ((int)v & (1 << bit)) != 0;

    /// <summary>기본값(없으면 "모름").</summary>
    public string DefaultText => Descriptor.Default is { } d ? Format(d) : "모름";

    /// <summary>읽은 값.</summary>
    public string ValueText => Format(Value);

    /// <summary>적은 값을 읽을 수 있는지.</summary>
    public bool HasParseError => !TryParseEdit(out _);

    /// <summary>적은 값이 읽은 값과 다른지(다음 쓰기 대상).</summary>
    public bool IsModified => TryParseEdit(out var v) && !AreEqual(v, Value);

    /// <summary>읽은 값이 기본값과 같은지.</summary>
    public bool IsAtDefault => Descriptor.Default is { } d && AreEqual(d, Value);

    /// <summary>적은 값을 구하는 데 성공했는지.</summary>
    public bool TryParseEdit(out double value)
        => double.TryParse(EditText, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// 쓰기가 확정 응답을 받은 뒤 갱신 — FC가 보정한 값도 받아들인다.
    /// <c>DiffersFromOriginal</c>·<c>DiffersFromFile</c>·<c>ValueText</c>는 값 변경 알림에 들지 않으므로 여기서 따로 알린다.
    /// </summary>
    public void ApplyWriteResult(double requested, double confirmed)
    {
        // Value is set before EditText, so IsModified is already false when the new edit text
        // raises its notifications.
        Value = confirmed;
        ReadAt = DateTimeOffset.Now;
        // The comparison is at float precision, so double residue left over from the round trip
        // does not count as an FC adjustment.
        WasAdjustedByFc = !AreEqual(requested, confirmed);
        EditText = Format(confirmed);
        // These are derived from Value without generated notifications, so they are raised here by
        // hand.
        OnPropertyChanged(nameof(DiffersFromOriginal));
        OnPropertyChanged(nameof(DiffersFromFile));
        OnPropertyChanged(nameof(ValueText));
    }

    /// <summary>편집칸을 기본값으로 되돌린다 — 기본값이 없으면 그대로 둔다.</summary>
    public void ResetEditToDefault()
    {
        if (Descriptor.IsReadOnly) return;
        // With no default, the edit text stays as it is.
        if (Descriptor.Default is { } d) EditText = Format(d);
    }

    /// <summary>
    /// Every edit, whether typed or made through a bit box, makes all bit boxes re-read their
    /// state.
    /// </summary>
    partial void OnEditTextChanged(string value)
    {
        foreach (var bit in BitOptions)
            bit.Refresh();
    }

    /// <summary>
    /// 2^24 = 16777216 is the largest range in which every integer fits a 32-bit float exactly, so
    /// bit values below it read and write without loss and cast to int without overflow.
    /// </summary>
    private const double BitsLimit = 1 << 24;

    /// <summary>FC가 쓰는 형태(32비트 부동소수)에서 눈에 보이는 단위까지 떨어지면 그 단위로 보인다 — 부동소수 찌꺼기 대신.</summary>
    private static string Format(double value)
    {
        var abs = Math.Abs(value);
        // A value that is exactly a float, and is zero or between 1e-4 and 1e7 in size, prints as
        // the float's shortest text. For example, (double)0.1f, which is 0.100000001490116...,
        // prints "0.1".
        if ((float)value == value && (abs == 0 || ((float)abs >= 1e-4f && abs < 1e7f)))
            return ((float)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Every other value uses a fixed pattern with up to 12 decimals and no exponent, so
        // anything smaller than about 5e-13 prints "0".
        return value.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
    }

    // FC가 쓰는 형태(32비트 부동소수)가 같으면 같다 — double은 이진 포맷 왕복에서 끝 찌꺼기를 남긴다.
    private static bool AreEqual(double a, double b) => (float)a == (float)b;
}

/// <summary>비트 플래그 파라미터의 칸 하나 — 켜고 끌 수 있는 비트.</summary>
public sealed class ParameterBitViewModel : ObservableObject
{
    private readonly ParameterRowViewModel _row;

    internal ParameterBitViewModel(ParameterRowViewModel row, ParameterBitOption option)
    {
        _row = row;
        Option = option;
    }

    public ParameterBitOption Option { get; }

    public string Text => $"bit {Option.Bit} · {Option.Label}";

    public bool IsEditable => _row.IsEditable;

    /// <summary>이 비트가 편집칸에 들었는지 — 끄고 켠 값은 편집칸에 새로 적힌다.</summary>
    public bool IsChecked
    {
        get => _row.HasBit(Option.Bit);
        set => _row.SetBit(Option.Bit, value);
    }

    /// <summary>편집칸이 바뀌면 상자를 다시 읽는다.</summary>
    internal void Refresh() => OnPropertyChanged(nameof(IsChecked));
}

/// <summary>파라미터 트리의 한 칸 — 그룹 또는 파라미터.</summary>
public sealed partial class ParameterTreeNodeViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    public ParameterTreeNodeViewModel(ParameterTreeNode node)
    {
        Node = node;
        Children = [.. node.Children.Select(c => new ParameterTreeNodeViewModel(c))];
        // Names match regardless of case.
        Names = new(node.ParameterNames, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is the root. Names is null so that Contains accepts every name, and it starts expanded.
    /// </summary>
    public ParameterTreeNodeViewModel(IReadOnlyList<ParameterTreeNode> roots, int count)
    {
        // The count shown in the label is the count argument. The flattened name list keeps a name
        // as many times as it appears under the roots.
        Node = new ParameterTreeNode($"전체 ({count})", string.Empty, false, roots, [.. roots.SelectMany(r => r.ParameterNames)]);
        Children = [.. roots.Select(r => new ParameterTreeNodeViewModel(r))];
        Names = null;
        IsExpanded = true;
    }

    public ParameterTreeNode Node { get; }
    public IReadOnlyList<ParameterTreeNodeViewModel> Children { get; }

    /// <summary>이 줄에 들어가는 이름 — 없으면 전부(루트).</summary>
    public HashSet<string>? Names { get; }

    /// <summary>
    /// The root label is the node name alone, because that name already carries the count.
    /// </summary>
    public string Label => Node.IsParameter || Names is null ? Node.Name : $"{Node.Name} ({Node.ParameterNames.Count})";
    public bool IsParameter => Node.IsParameter;
    public string Title => Names is not null ? Node.Name : "전체";
    public string CountText => Node.IsParameter ? string.Empty : Node.ParameterNames.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>이 칸에 든 이름인지 — 루트는 전부 든다.</summary>
    public bool Contains(string name) => Names is null || Names.Contains(name);

    /// <summary>경로에 해당하는 칸 — 없으면 <c>null</c>. 같은 경로가 여럿이면 먼저 나온 쪽.</summary>
    public ParameterTreeNodeViewModel? Find(string path)
    {
        // The match ignores case. The root's path is empty, so Find("") returns the root. The
        // search is depth-first, and the first match wins.
        if (string.Equals(Node.Path, path, StringComparison.OrdinalIgnoreCase))
            return this;
        foreach (var child in Children)
        {
            var hit = child.Find(path);
            if (hit is not null) return hit;
        }
        return null;
    }

    /// <summary>목표의 조상에 닿았는지 — 닿으면 이 줄을 펼친다.</summary>
    public bool ExpandTo(ParameterTreeNodeViewModel target)
    {
        // Only ancestors are expanded, on the way back up. The target itself and nodes off the
        // path keep their state.
        if (ReferenceEquals(this, target)) return true;
        foreach (var child in Children)
            if (child.ExpandTo(target)) { IsExpanded = true; return true; }
        return false;
    }
}
