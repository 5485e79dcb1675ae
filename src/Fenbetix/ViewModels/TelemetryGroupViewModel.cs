using Fenbetix.Core;

namespace Fenbetix.ViewModels;

/// <summary>그룹 헤더 하나 — 펼치기·숨기기 상태를 들고 있고, 소속 행을 번호 순으로 끼워 넣는다.</summary>
public sealed partial class TelemetryGroupViewModel : ObservableObject
{
    private readonly List<int> _orders = [];

    public TelemetryGroupViewModel(TelemetryGroupInfo info)
    {
        Info = info;
        Rows = [];
    }

    public TelemetryGroupInfo Info { get; }
    public string Title => Info.Title;
    public ObservableCollection<TelemetryRowViewModel> Rows { get; }

    /// <summary>행을 번호 순 자리에 끼워 넣는다.</summary>
    public void Insert(TelemetryRowViewModel row, int order)
    {
        // Scans from the end, so equal orders go after existing ones. For example, with [1,3,3],
        // inserting 3 gives index 3 and inserting 2 gives index 1. _orders and Rows must stay
        // index-aligned.
        int index = _orders.Count;
        while (index > 0 && _orders[index - 1] > order)
            index--;
        _orders.Insert(index, order);
        Rows.Insert(index, row);
    }

    public void ApplyFilter(string? filter)
    {
        bool any = false;
        foreach (TelemetryRowViewModel row in Rows)
        {
            bool match = row.Matches(filter);
            // Every row is reset, including rows hidden by an earlier filter.
            row.IsVisible = match;
            any |= match;
        }
        // 행이 없는 그룹은 필터로 숨기지 않는다.
        IsVisible = any || Rows.Count == 0;
    }

    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private bool _isVisible = true;
}
