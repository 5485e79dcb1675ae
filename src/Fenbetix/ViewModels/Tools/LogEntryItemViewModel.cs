/*
 * Wraps one log entry for display, adding size and transfer-time text derived from its byte size.
 */
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Logs;
namespace Fenbetix.ViewModels.Tools;
public sealed class LogEntryItemViewModel
{
	public FcLogEntry Entry { get; }
	public int Id => Entry.Id;
	public long Size => Entry.Size;
	public string SizeText => LogTransferEstimator.FormatSizeKb(Entry.Size);
	/// <summary>
	/// Recomputed on each read using the default speed, not a measured one.
	/// </summary>
	public string EstimatedDurationText => LogTransferEstimator.FormatEstimatedDuration(Entry.Size, LogTransferEstimator.DefaultSpeedBytesPerSec);
	public LogEntryItemViewModel(FcLogEntry entry)
	{
		Entry = entry;
	}
}
