/*
 * Turns parameter-read progress into the view model's observable state and tracks row edits.
 * ParameterReadProgressSink splits reports into item counts and byte counts and sends each to its
 * own IProgress target. Count reports reach OnParameterReadProgress, which updates the counters
 * and progress text only while a read is running. NullLink is a link that does nothing: its reads
 * return zero bytes and its writes are ignored.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Abstractions.Link;
using Fenbetix.Abstractions.Parameters;

namespace Fenbetix.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IAsyncDisposable
{
    private void OnParameterReadProgress((int Received, int Total) p)
    {
        // Reports that arrive after IsParameterReading is cleared are ignored, so they cannot
        // overwrite the final counters or text.
        if (!IsParameterReading) return;
        // A count report switches the display back to item units, even if byte reports came before
        // it.
        IsParameterReadInBytes = false;
        ParameterReadReceived = p.Received;
        ParameterReadTotal = p.Total;
        // A total of zero or less means the count is unknown, so only the received number is
        // shown: (12, 40) shows 12/40, while (12, 0) shows just 12.
        ProgressText = p.Total > 0
            ? $"파라미터 읽는 중 {p.Received}/{p.Total}"
            : $"파라미터 읽는 중 {p.Received}개";
    }

    private void OnParameterRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsModified changes affect the pending-edit state; other row property changes are
        // ignored.
        if (e.PropertyName == "IsModified")
            NotifyPendingEdits();
    }

    private sealed class NullLink : ILink
    {
        public static readonly NullLink Instance = new();
        public string Description => "없음";
        public bool IsOpen => true;
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
            => ValueTask.FromResult(0);
        public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
            => ValueTask.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class ParameterReadProgressSink : IProgress<(int Received, int Total)>, IParameterTransferProgress
    {
        private readonly IProgress<(int Received, int Total)> _counts;
        private readonly IProgress<(int Received, int Total)> _bytes;

        public ParameterReadProgressSink(
            IProgress<(int Received, int Total)> counts,
            IProgress<(int Received, int Total)> bytes)
        {
            _counts = counts;
            _bytes = bytes;
        }

        public void Report((int Received, int Total) value) => _counts.Report(value);

        /// <summary>
        /// Byte progress is packed into the same tuple shape that count reports use.
        /// </summary>
        public void ReportBytes(int received, int total) => _bytes.Report((received, total));
    }
}
