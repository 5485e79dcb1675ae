using Avalonia.Media;
using Fenbetix.Core.Tuning;

namespace Fenbetix.ViewModels;

/// <summary>
/// 그래프(<c>LiveChartWidget</c>)가 그래프를 그리려고 보는 것이다 — 그릴 선과 보이는지의 값이 함께 들리면 다른 구현도 그래프를 쓸 수 있다.
/// </summary>
public interface ILiveChartSource
{
    /// <summary>
    /// 그래프를 다시 그려야 할 때 알린다.
    /// </summary>
    /// <remarks>
    /// 그래프가 여기에 가입할 뿐이다 — 수명은 모델의 것이다.
    /// </remarks>
    event Action RequestChartRedraw;
    /// <summary>
    /// The setter lets code holding only this interface change visibility, so implementers must
    /// accept writes from outside as well as report state.
    /// </summary>
    bool IsChartVisible { get; set; }
    long DataVersion { get; }
    double SelectedTimeWindow { get; }
    /// <summary>
    /// Because this is a default member, implementations that don't declare it still compile, and
    /// only those that override it get split lanes.
    /// </summary>
    bool SplitLanesByUnit => false; // 항목별 단위 레인 분리. 기본은 한 레인.

    /// <remarks>
    /// 안정된 집합이다: 그리는 도중에 바뀌면 깨지므로, 바뀌는 자리마다 새로 세워 넘긴다.
    /// </remarks>
    IReadOnlyList<ILiveChartSeries> ChartSeries { get; }
}

/// <summary>
/// 그래프 한 선이다 — 표시를 정하는 자료 묶음을 모델이 만든다. <see cref="Pen"/>·<see cref="Brush"/>는 선과 채움에 쓴다.
/// </summary>
public interface ILiveChartSeries
{
    string Channel { get; }
    string LegendLabel { get; }
    bool IsSelected { get; }
    TimeSeriesBuffer TimeSeriesBuffer { get; }
    IPen Pen { get; }
    IBrush Brush { get; }
    double CurrentValue { get; }
    string Unit { get; }
    bool IsStale => false; // 수신이 끊긴 항목. 기본은 false.
}
