/*
 * Reads the whole parameter set from the flight controller and rebuilds the parameter rows.
 * Pending operator edits carry over only when the controller's value is unchanged, and loaded file
 * values are reattached to rows by name. IsParameterReading gates the progress callback, so
 * reports that arrive after the read has ended are dropped. The file also saves the telemetry
 * recorder as CSV through the file dialogs. Session teardown cancels the shared session token,
 * awaits the background tasks, leaves USB console mode when needed, and then disposes the protocol
 * and the link in that order.
 */
using System.Diagnostics;
using System.Globalization;
using Fenbetix.Abstractions.Files;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fenbetix.Abstractions;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Core;
using Fenbetix.Core.FpgaFc;

namespace Fenbetix.ViewModels;

/// <summary>전체 창의 상태.</summary>
public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>FC의 파라미터를 모두 다시 읽는다. 운영자의 편집은 FC 값이 그대로일 때만 남기고,
    /// 불러온 파일 값은 이름이 같은 행에 되돌려 놓는다.</summary>
    [RelayCommand(CanExecute = nameof(CanReadParameters))]
    private async Task ReadParametersAsync(CancellationToken cancellationToken)
    {
        // The field is copied to a local so the awaited read keeps using one instance even if
        // _protocol is reassigned meanwhile. A null protocol means there is no session and the
        // command does nothing.
        var protocol = _protocol;
        if (protocol is null)
            return;

        IsBusy = true;
        AlertText = string.Empty;
        ProgressText = "파라미터 읽는 중 — 이 동안 계측 표시가 잠시 멈춥니다";
        ParameterReadReceived = 0;
        ParameterReadTotal = 0;
        IsParameterReadInBytes = false;
        IsParameterReading = true;
        try
        {
            try
            {
                // Progress<T> runs this handler on the context captured when it was built. A Total
                // of 0 means the count is unknown, so a report of (12, 0) shows only the received
                // count.
                var progress = CreateParameterReadProgress(new Progress<(int Received, int Total)>(p =>
                {
                    // The finally block clears IsParameterReading, so reports that are still
                    // queued after the read ends cannot overwrite the final ProgressText.
                    if (!IsParameterReading)
                        return;
                    IsParameterReadInBytes = false;
                    ParameterReadReceived = p.Received;
                    ParameterReadTotal = p.Total;
                    ProgressText = p.Total > 0
                        ? $"파라미터 읽는 중 {p.Received}/{p.Total}"
                        : $"파라미터 읽는 중 {p.Received}개";
                }));
                var readings = await protocol.ReadAllParametersAsync(progress, cancellationToken);

                // Both snapshots must be taken before the rows are cleared below. Both use ordinal
                // name keys, and TryAdd keeps the first row when names repeat. ValueText is stored
                // with the edit so the new controller value can be compared with the one the edit
                // was made against.
                var pendingEdits = new Dictionary<string, (string EditText, string ValueText)>(StringComparer.Ordinal);
                var fileValues = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (var row in _allParameters)
                {
                    // An edit counts as pending only on editable rows that differ from the
                    // controller value or fail to parse.
                    if (row.IsEditable && (row.IsModified || row.HasParseError))
                        pendingEdits.TryAdd(row.Name, (row.EditText, row.ValueText));
                    if (row.FileValue is double fileValue)
                        fileValues.TryAdd(row.Name, fileValue);
                }

                // The list and the name index are cleared and refilled together so lookups never
                // point at discarded rows.
                _allParameters.Clear();
                _parameterByName.Clear();
                foreach (var reading in readings)
                {
                    var row = new ParameterRowViewModel(
                        reading,
                        _metadata.DescriptionOf(reading.Descriptor.Name),
                        _metadata.DetailsOf(reading.Descriptor.Name));
                    // Each new row forwards IsModified changes so the pending-edit state stays
                    // current after the reload.
                    row.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(ParameterRowViewModel.IsModified))
                            NotifyPendingEdits();
                    };
                    _allParameters.Add(row);
                    // With duplicate names the list holds every row but the index keeps only the
                    // first.
                    _parameterByName.TryAdd(row.Name, row);
                }

                var keptEdits = 0;
                var droppedEdits = new List<string>();
                var restoredFileValues = 0;
                foreach (var row in _allParameters)
                {
                    if (row.IsEditable && pendingEdits.TryGetValue(row.Name, out var edit))
                    {
                        // An edit survives only if the controller value text is exactly what it
                        // was when the edit was made. For example, an edit made while the value
                        // read "1.0" is kept if the new read is "1.0", but dropped and listed by
                        // name if it is "1.2".
                        if (string.Equals(edit.ValueText, row.ValueText, StringComparison.Ordinal))
                        {
                            row.EditText = edit.EditText;
                            keptEdits++;
                        }
                        else
                        {
                            droppedEdits.Add(row.Name);
                        }
                    }
                    if (fileValues.TryGetValue(row.Name, out var fileValue))
                    {
                        row.FileValue = fileValue;
                        restoredFileValues++;
                    }
                }

                // If no previous file value matched a new row, no row carries file data any more,
                // so the loaded file name is cleared.
                if (restoredFileValues == 0)
                    LoadedFileName = string.Empty;

                // The tree, the filter and the command states are refreshed only after edits and
                // file values are restored, so they see the final rows.
                RebuildParameterTree();
                ApplyParameterFilter();
                ExportParametersCommand.NotifyCanExecuteChanged();
                NotifyRestoreCommands();
                NotifyPendingEdits();
                ApplyFileCommand.NotifyCanExecuteChanged();

                // Only a ParameterReadResult reports missing indices and an expected count. Any
                // other list is treated as complete, with the expected count equal to the number
                // received.
                IReadOnlyList<int> missing = (readings as ParameterReadResult)?.MissingIndices ?? Array.Empty<int>();
                var expected = (readings as ParameterReadResult)?.ExpectedCount ?? readings.Count;
                IsParameterSetIncomplete = missing.Count > 0;
                if (IsParameterSetIncomplete)
                    AlertText = $"{expected}개 중 {readings.Count}개만 받았습니다 — 빠진 번호: {string.Join(", ", missing)}. 다시 읽기를 하세요.";

                var readMethod = NoteParameterReadMethod(readings);
                // The table identification and the hash both use the names ordered by index. Both
                // are skipped for an incomplete set, which leaves FcParameterTable and the hash
                // argument null.
                FcParameterTable = IsParameterSetIncomplete
                    ? null
                    : KnownParameterTables.Identify(readings.OrderBy(r => r.Descriptor.Index).Select(r => r.Descriptor.Name));
                UpdateParameterDetailsNotice(IsParameterSetIncomplete
                    ? (uint?)null
                    : KnownParameterTables.ComputeHash(readings.OrderBy(r => r.Descriptor.Index).Select(r => r.Descriptor.Name)));

                // The older-table note is added only when a known table was identified and it is
                // not the latest one.
                var table = FcParameterTable;
                var olderTable = table is not null && table != KnownParameterTables.Latest
                    ? " 이전 펌웨어 표(" + table.Label + ")."
                    : string.Empty;
                // Suffixes are appended in a fixed order. For example, 3 kept edits and dropped
                // rows A and B append " 편집 3개 유지 · FC 값이 바뀌어 편집을 버림: A, B".
                ProgressText = (IsParameterSetIncomplete
                                   ? $"파라미터 {expected}개 중 {_allParameters.Count}개만 읽었습니다."
                                   : $"파라미터 {_allParameters.Count}개를 읽었습니다{readMethod}.{olderTable}")
                               + (keptEdits > 0 ? $" 편집 {keptEdits}개 유지" : string.Empty)
                               + (droppedEdits.Count > 0 ? " · FC 값이 바뀌어 편집을 버림: " + string.Join(", ", droppedEdits) : string.Empty);
                OnPropertyChanged("HasParameters");
            }
            catch (FpgaFcProtocolException ex)
            {
                ProgressText = string.Empty;
                AlertText = ex.Message;
            }
            catch (OperationCanceledException)
            {
                ProgressText = "파라미터 읽기를 취소했습니다.";
            }
        }
        finally
        {
            // These flags are reset on every exit path, including exceptions that propagate.
            IsParameterReading = false;
            IsBusy = false;
        }
    }

    /// <summary>기록 중인 텔레메트리를 CSV로 저장한다.</summary>
    private async Task SaveTelemetryAsync(CancellationToken cancellationToken)
    {
        var dialogs = FileDialogs;
        // Saving needs the dialog service and a recording that has started.
        if (dialogs is null || _telemetryRecorder.StartedAt is not DateTimeOffset startedAt)
            return;

        // The count is read before the CSV is built, and this value is what gets recorded as saved
        // and reported.
        var count = _telemetryRecorder.Count;
        _telemetryDiscardArmed = false;
        try
        {
            // The CSV is built on the thread pool. Task.Run's token only prevents the work from
            // starting if it is already cancelled.
            var csv = await Task.Run<string>(_telemetryRecorder.ToCsv, cancellationToken);
            var path = await dialogs.SaveTextAsync(
                "텔레메트리 기록 저장",
                TelemetryRecorder.SuggestFileName(startedAt),
                "CSV 파일",
                ".csv",
                csv,
                cancellationToken);
            // A null path leaves the saved count and the status text unchanged.
            if (path is not null)
            {
                _telemetrySavedCount = count;
                // The invariant culture makes N0 group with commas, so 12345 shows as "12,345".
                TelemetryRecordingText = string.Create(
                    CultureInfo.InvariantCulture,
                    $"계측값 {count:N0}개를 {path}에 저장했습니다.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AlertText = "텔레메트리 기록을 저장하지 못했습니다: " + ex.Message;
        }
    }

    /// <summary>세션을 끊는다: 작업을 멈추고, 필요하면 USB 콘솔을 빠져나온 뒤 프로토콜과 링크를 해제한다.</summary>
    private async ValueTask TearDownSessionAsync()
    {
        try
        {
            // Cancelling first lets the background loops finish, so the awaits below can complete.
            if (_sessionCancellation is { } cancellation)
                await cancellation.CancelAsync();

            // Each task is awaited separately, so a failure in one does not stop the others from
            // being awaited. Cancellation is expected here and is not logged.
            foreach (var task in new[] { _telemetryPump, _statusPump, _usbConsoleSwitch, _bootloaderWatch })
            {
                if (task is null)
                    continue;
                try
                {
                    await task;
                }
                catch (Exception ex)
                {
                    if (ex is not OperationCanceledException)
                        Trace.TraceError($"fenbetix: 끊는 중 작업 예외: {ex}");
                }
            }

            _telemetryPump = null;
            _statusPump = null;
            _usbConsoleSwitch = null;
            _bootloaderWatch = null;

            // The console is exited only if it was entered, no bootloader was detected and a link
            // still exists. CancellationToken.None is used because the session token has already
            // been cancelled.
            if (_usbConsoleEntered && _bootloaderDetector?.IsDetected != true && _link is { } consoleLink)
                await UsbConsoleMode.ExitAsync(consoleLink, CancellationToken.None);
        }
        finally
        {
            // This block runs even if awaiting the tasks or leaving the console throws.
            _usbConsoleEntered = false;
            _bootloaderDetector = null;
            try
            {
                if (_protocol is { } protocol)
                {
                    // The field is cleared before disposal, so a later teardown finds nothing to
                    // dispose twice.
                    _protocol = null;
                    try
                    {
                        await protocol.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"fenbetix: 프로토콜 정리 예외: {ex}");
                    }
                }
            }
            finally
            {
                // The nested finally ensures the link is disposed even if the protocol cleanup
                // throws. The protocol is always released before the link.
                if (_link is { } link)
                {
                    _link = null;
                    try
                    {
                        await link.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"fenbetix: 링크 해제 예외: {ex}");
                    }
                }

                _sessionCancellation?.Dispose();
                _sessionCancellation = null;
                IsConnected = false;
            }
        }
    }
}
