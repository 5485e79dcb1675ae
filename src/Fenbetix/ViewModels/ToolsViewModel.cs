/*
 * Drives a tools screen with two parts: a link inspector and a filtered status-text log. While
 * IsActive is true, a background loop asks the UI thread to refresh once right away and then about
 * once a second. The refresh reads a snapshot of the owner's FpgaFc statistics and turns it into
 * display strings and a message list sorted by ID. The log view mirrors Owner.StatusTextLogs
 * through the warning filter, and _shownSources is kept index-aligned with FilteredLogs. Owner
 * event subscriptions and the two tool sub-view-models are released in Dispose.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using Fenbetix.ViewModels.Tools;

namespace Fenbetix.ViewModels;

public sealed partial class ToolsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Maps each message ID to its row, so later refreshes update the row in place instead of
    /// adding a new one. It is cleared together with Messages.
    /// </summary>
    private readonly Dictionary<uint, MavlinkInspectorItemViewModel> _messageItemsById = [];
    // FilteredLogs와 같은 순서/같은 참조로 유지되는 원본 목록.
    private readonly List<FcStatusTextLogItem> _shownSources = [];
    /// <summary>
    /// Belongs only to the loop currently running. A new one is created on each start, and it is
    /// cancelled and disposed on stop.
    /// </summary>
    private CancellationTokenSource? _activeLoopCancellation;
    private Task? _inspectorLoop;
    private bool _isActive;
    private bool _isDisposed;

    public ToolsViewModel(MainViewModel owner)
    {
        Owner = owner;
        // The tick action defaults to RefreshSnapshot. It is internally settable, so the loop can
        // run a different action.
        InspectorRefresh = RefreshSnapshot;
        FirmwareUpload = new FirmwareUploadViewModel(owner);
        LogDownload = new LogDownloadViewModel(owner);
        // Both subscriptions are removed in Dispose.
        owner.StatusTextLogs.CollectionChanged += OnStatusTextLogsChanged;
        owner.PropertyChanged += OnOwnerPropertyChanged;
    }

    public MainViewModel Owner { get; }
    public FirmwareUploadViewModel FirmwareUpload { get; }
    public LogDownloadViewModel LogDownload { get; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Only an actual change starts or stops the loop, so assigning the same value again
            // does not restart polling.
            if (SetProperty(ref _isActive, value))
            {
                if (value) StartInspectorLoop();
                else StopInspectorLoop();
            }
        }
    }

    [ObservableProperty]
    private string _framesSummaryText = "수신 0 / 폐기 0";

    [ObservableProperty]
    private string _dropRateText = "0.0%";

    [ObservableProperty]
    private string _bytesPerSecondText = "0 B/s";

    [ObservableProperty]
    private string _rawBytesText = "받음 0 B · 보냄 0 B";

    [ObservableProperty]
    private string _heartbeatIntervalText = "수신 없음";

    public ObservableCollection<MavlinkInspectorItemViewModel> Messages { get; } = [];

    [ObservableProperty]
    private MavlinkInspectorItemViewModel? _selectedMessage;

    [ObservableProperty]
    private string _selectedPayloadHex = string.Empty;

    public ObservableCollection<FcStatusTextLogItemViewModel> FilteredLogs { get; } = [];

    [ObservableProperty]
    private bool _filterWarningsOnly;

    [RelayCommand]
    private void ClearLogs() => Owner.ClearStatusTextLogs();

    /// <summary>
    /// Change notifications for these three flags come only from OnOwnerPropertyChanged, which
    /// reacts to IsConnected.
    /// </summary>
    public bool IsSimulator => Owner.IsConnected && Owner.FpgaFc is null;
    public bool IsConnectedToFc => Owner.IsConnected && Owner.FpgaFc is not null;
    public bool IsDisconnected => !Owner.IsConnected;

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.IsConnected))
        {
            OnPropertyChanged(nameof(IsSimulator));
            OnPropertyChanged(nameof(IsConnectedToFc));
            OnPropertyChanged(nameof(IsDisconnected));
            // On disconnect the inspector is cleared at once instead of on the next tick.
            if (!Owner.IsConnected) ResetInspectorView();
        }
    }

    // 끝에 추가, 삭제, 단일 교체는 점진적으로 갱신하고, 그 밖의 변경은 전체를 다시 구성한다.
    private void OnStatusTextLogsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            // Applies only to appends at the end. For example, with 10 logs after adding 2, the
            // starting index must be 8. Inserts elsewhere fall through to a full rebuild.
            case NotifyCollectionChangedAction.Add when e.NewItems is not null && e.NewStartingIndex == Owner.StatusTextLogs.Count - e.NewItems.Count:
                foreach (FcStatusTextLogItem item in e.NewItems)
                {
                    if (PassesFilter(item)) AppendShown(item);
                }
                return;

            case NotifyCollectionChangedAction.Remove when e.OldItems is not null:
                foreach (FcStatusTextLogItem item in e.OldItems)
                {
                    // Items that fail the filter were never shown, so there is nothing to remove.
                    if (!PassesFilter(item)) continue;
                    int index = IndexOfShown(item);
                    // A shown item that cannot be found means the two lists have diverged, so the
                    // view is rebuilt from the source.
                    if (index < 0) { UpdateFilteredLogs(); return; }
                    _shownSources.RemoveAt(index);
                    FilteredLogs.RemoveAt(index);
                }
                return;

            case NotifyCollectionChangedAction.Replace when e.OldItems is { Count: 1 } && e.NewItems is { Count: 1 }:
                FcStatusTextLogItem oldItem = (FcStatusTextLogItem)e.OldItems[0]!;
                FcStatusTextLogItem newItem = (FcStatusTextLogItem)e.NewItems[0]!;
                bool oldPassed = PassesFilter(oldItem);
                bool newPassed = PassesFilter(newItem);
                int shownIndex = oldPassed ? IndexOfShown(oldItem) : -1;
                // If the new item passes but the old one was hidden, its display position is
                // unknown, so the view is rebuilt.
                if ((oldPassed && shownIndex < 0) || (!oldPassed && newPassed)) { UpdateFilteredLogs(); return; }
                // Both old and new items are hidden, so the view does not change.
                if (!oldPassed) return;
                if (newPassed)
                {
                    _shownSources[shownIndex] = newItem;
                    FilteredLogs[shownIndex] = new FcStatusTextLogItemViewModel(newItem);
                }
                else
                {
                    _shownSources.RemoveAt(shownIndex);
                    FilteredLogs.RemoveAt(shownIndex);
                }
                return;
        }

        UpdateFilteredLogs();
    }

    /// <summary>
    /// With the filter off, every item passes.
    /// </summary>
    private bool PassesFilter(FcStatusTextLogItem item) => !FilterWarningsOnly || item.IsWarningOrWorse;

    private void AppendShown(FcStatusTextLogItem item)
    {
        _shownSources.Add(item);
        FilteredLogs.Add(new FcStatusTextLogItemViewModel(item));
    }

    // IndexOf는 모델 Equals(레코드)를 쓰므로 동일한 텍스트의 로그는 오매칭된다 — 참조 동일성으로 찾는다.
    private int IndexOfShown(FcStatusTextLogItem item)
    {
        for (int i = 0; i < _shownSources.Count; i++)
        {
            if (ReferenceEquals(_shownSources[i], item)) return i;
        }
        return -1;
    }

    private void UpdateFilteredLogs()
    {
        // Both lists are cleared and refilled together to keep their indexes aligned.
        FilteredLogs.Clear();
        _shownSources.Clear();
        foreach (FcStatusTextLogItem item in Owner.StatusTextLogs)
        {
            if (PassesFilter(item)) AppendShown(item);
        }
    }

    private void StartInspectorLoop()
    {
        // Stopping first ensures at most one loop runs. The dispose check follows, so a disposed
        // instance never starts a loop.
        StopInspectorLoop();
        if (_isDisposed) return;
        _activeLoopCancellation = new CancellationTokenSource();
        CancellationToken token = _activeLoopCancellation.Token;
        // Cancellation is observed inside the loop rather than by Task.Run, so the task always
        // starts.
        _inspectorLoop = Task.Run(() => RunInspectorLoopAsync(token), CancellationToken.None);
    }

    private void StopInspectorLoop()
    {
        _activeLoopCancellation?.Cancel();
        _activeLoopCancellation?.Dispose();
        _activeLoopCancellation = null;

        Task? loop = _inspectorLoop;
        if (loop is null) return;
        _inspectorLoop = null;
        // The old task is not awaited. Reading Exception in the continuation marks any fault as
        // observed.
        _ = loop.ContinueWith(t => t.Exception, TaskScheduler.Default);
    }

    internal Action InspectorRefresh { get; set; }

    private async Task RunInspectorLoopAsync(CancellationToken cancellationToken)
    {
        // Task.Delay throws OperationCanceledException when cancelled, and the catch below turns
        // that into a normal exit.
        try
        {
            await RunTickAsync();
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                await RunTickAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RunTickAsync()
    {
        // Non-cancellation errors are swallowed, so one failed refresh does not end the loop.
        try
        {
            // The refresh runs on the UI thread because it sets bound properties and modifies
            // ObservableCollections.
            await Dispatcher.UIThread.InvokeAsync(InspectorRefresh);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Returns an empty string without an FpgaFc. Otherwise it joins four lines: version and
    /// status, frame counts with drop breakdown, raw byte totals, and CapturedBytesHex(256).
    /// </summary>
    public string BuildLinkDiagnosticText()
    {
        FpgaFcProtocol? protocol = Owner.FpgaFc;
        if (protocol is null) return string.Empty;
        MessageStatisticsSnapshot snapshot = protocol.Statistics.Snapshot();
        return string.Join(Environment.NewLine,
            $"fenbetix {Owner.VersionText} · {Owner.StatusText}",
            $"프레임 수용 {snapshot.AcceptedFrames} / 폐기 {snapshot.DroppedFrames} ({protocol.DropBreakdownText})",
            $"링크 바이트 받음 {protocol.RawBytesReceived:N0} B · 보냄 {protocol.RawBytesSent:N0} B",
            "처음 받은 바이트: " + protocol.CapturedBytesHex(256));
    }

    private void RefreshSnapshot()
    {
        MessageStatistics? stats = Owner.FpgaFc?.Statistics;
        // There is no FpgaFc, such as in simulator mode or when disconnected, so the view returns
        // to its defaults.
        if (stats is null)
        {
            ResetInspectorView();
            return;
        }

        MessageStatisticsSnapshot snapshot = stats.Snapshot();
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // The breakdown is appended when any frame was dropped, or when bytes arrived but no frame
        // was accepted, e.g. 500 raw bytes and 0 accepted frames.
        FramesSummaryText =
            $"수용 {snapshot.AcceptedFrames} / 폐기 {snapshot.DroppedFrames}" +
            (snapshot.DroppedFrames > 0 || (Owner.FpgaFc!.RawBytesReceived > 0 && snapshot.AcceptedFrames == 0)
                ? $" ({Owner.FpgaFc!.DropBreakdownText})"
                : string.Empty);
        DropRateText = $"{snapshot.DropRatePercent:F1}%";
        BytesPerSecondText = FormatBytesPerSecond(snapshot.BytesPerSecond);
        RawBytesText = $"받음 {Owner.FpgaFc!.RawBytesReceived:N0} B · 보냄 {Owner.FpgaFc!.RawBytesSent:N0} B"
            + (string.IsNullOrEmpty(Owner.FpgaFc.FirstBytesHex) ? string.Empty : " · 처음 " + Owner.FpgaFc.FirstBytesHex);
        // Under 60 seconds it shows one decimal, e.g. 2.34 s → "2.3초 전". Otherwise it shows whole
        // minutes, e.g. 200 s → "3분 전".
        HeartbeatIntervalText = snapshot.HeartbeatInterval is { } hb
            ? hb.TotalSeconds < 60 ? $"{hb.TotalSeconds:F1}초 전" : $"{hb.TotalMinutes:F0}분 전"
            : "수신 없음";

        // Rows are only added or updated here. A message missing from a later snapshot keeps its
        // row and last values until ResetInspectorView.
        foreach (MessageItemSnapshot item in snapshot.Messages)
        {
            // Because the dictionary is checked first, each ID is inserted into Messages only
            // once.
            if (!_messageItemsById.TryGetValue(item.MessageId, out MavlinkInspectorItemViewModel? row))
            {
                row = new MavlinkInspectorItemViewModel();
                _messageItemsById[item.MessageId] = row;
                InsertSorted(row, item.MessageId);
            }
            row.Update(item, now);
        }

        // The selected row may have just been updated, so its payload hex is copied again on every
        // tick.
        if (SelectedMessage is { } selected)
        {
            SelectedPayloadHex = selected.LastPayloadHex;
        }
    }

    // Messages 컬렉션을 메시지 ID 오름차순으로 유지한다.
    private void InsertSorted(MavlinkInspectorItemViewModel row, uint messageId)
    {
        int insertIndex = 0;
        // Linear scan for the first larger ID. For example, with IDs [0, 30, 253], inserting 33
        // lands at index 2.
        while (insertIndex < Messages.Count && Messages[insertIndex].MessageId < messageId)
            insertIndex++;
        Messages.Insert(insertIndex, row);
    }

    private void ResetInspectorView()
    {
        FramesSummaryText = "수신 0 / 폐기 0";
        DropRateText = "0.0%";
        BytesPerSecondText = "0 B/s";
        RawBytesText = "받음 0 B · 보냄 0 B";
        HeartbeatIntervalText = "수신 없음";
        _messageItemsById.Clear();
        Messages.Clear();
        SelectedMessage = null;
        SelectedPayloadHex = string.Empty;
    }

    /// <summary>
    /// Thresholds are binary: 500 → "500 B/s", 1536 → "1.5 KB/s", 2097152 → "2.0 MB/s".
    /// </summary>
    private static string FormatBytesPerSecond(double bps) => bps switch
    {
        >= 1_048_576d => $"{bps / 1_048_576d:F1} MB/s",
        >= 1024d => $"{bps / 1024d:F1} KB/s",
        _ => $"{bps:F0} B/s",
    };

    public void Dispose()
    {
        // Repeated calls return immediately, so the sub-view-models are disposed only once.
        if (_isDisposed) return;
        _isDisposed = true;
        StopInspectorLoop();
        FirmwareUpload.Dispose();
        LogDownload.Dispose();
        Owner.StatusTextLogs.CollectionChanged -= OnStatusTextLogsChanged;
        Owner.PropertyChanged -= OnOwnerPropertyChanged;
    }

    partial void OnSelectedMessageChanged(MavlinkInspectorItemViewModel? value)
    {
        // A null selection clears the hex text.
        SelectedPayloadHex = value?.LastPayloadHex ?? string.Empty;
    }

    /// <summary>
    /// Toggling the filter rebuilds the whole filtered list from Owner.StatusTextLogs.
    /// </summary>
    partial void OnFilterWarningsOnlyChanged(bool value) => UpdateFilteredLogs();
}
