/*
 * Holds one build-folder file's name, label, size and CRC text as fixed values; SizeText renders
 * 12345 as "12,345 B" under the current culture.
 */
namespace Fenbetix.ViewModels.Tools;

/// <summary>고른 build 폴더의 파일 한 개 — 이름·뜻·크기·CRC32.</summary>
public sealed class FirmwareFileInfoViewModel
{
    public FirmwareFileInfoViewModel(string file, string label, long size, string crcHex)
    {
        File = file;
        Label = label;
        Size = size;
        CrcHex = crcHex;
    }

    public string File { get; }
    public string Label { get; }
    public long Size { get; }
    public string CrcHex { get; }
    public string SizeText => $"{Size:N0} B";
}
