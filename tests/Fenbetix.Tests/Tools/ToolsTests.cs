/*
 * Headless Avalonia tests that drive the tools tab of a MainViewModel against an in-memory flight
 * controller end: the message inspector, the status-text log with its warning filter, log listing
 * and download into a picked folder, and firmware upload through a scripted bootloader dialogue.
 * ConnectedAsync connects, sends a heartbeat and waits for parameters before a test sends anything
 * else. FolderDialogs returns a fixed temp folder, so downloads land there and firmware bundles
 * are read from there. Tests wait with Until instead of fixed delays, and each command is started
 * before the FC end sends the reply it is waiting for.
 */
using System.Buffers.Binary;
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenbetix.Abstractions.Files;
using Fenbetix.Core.Firmware;
using Fenbetix.Core.Mavlink;
using Fenbetix.Tests.Connection;
using Fenbetix.Tests.Protocol;
using Fenbetix.ViewModels;
using Fenbetix.ViewModels.Tools;
using Fenbetix.Views;
using Fenbetix.Views.Tabs;
using static Fenbetix.Tests.Connection.FcPortFactory;
using static Fenbetix.Tests.TestApp;

namespace Fenbetix.Tests.Tools;

/// <summary>도구 탭의 네 일: 검사기, FC 메시지, 블랙박스 로그, 펌웨어 업로드. FC는 메모리 링크 끝(<see cref="FcEnd"/>)을 쥔 테스트다.</summary>
public class ToolsTests
{
    /// <summary>폴더 선택은 늘 같은 폴더를 돌려준다.</summary>
    private sealed class FolderDialogs(string folder) : IFileDialogs
    {
        /// <summary>
        /// Saving and opening text both throw, so a test path that reaches either dialog fails at
        /// once.
        /// </summary>
        public Task<string?> SaveTextAsync(string title, string suggestedFileName, string fileTypeName, string extension, string content, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<(string FileName, string Content)?> OpenTextAsync(string title, string fileTypeName, string extension, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken) => Task.FromResult<string?>(folder);
    }

    /// <summary>
    /// Each call creates a new temp folder named from a GUID in "N" format, so tests and repeated
    /// runs never share files.
    /// </summary>
    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fenbetix-tools-" + Guid.NewGuid().ToString("N"))).FullName;

    private static async Task<(FcPortFactory Factory, MainViewModel Vm)> ConnectedAsync()
    {
        var factory = new FcPortFactory();
        MainViewModel vm = factory.NewViewModel();
        await vm.ConnectCommand.ExecuteAsync(null);
        // The heartbeat is sent only after ConnectCommand has run, so the FC end exists when it is
        // sent.
        factory.Fc!.Heartbeat();
        // Waiting for parameters and an idle view model keeps the startup parameter load from
        // mixing with the messages a test sends next.
        await Until(() => vm.HasParameters && !vm.IsBusy);
        return (factory, vm);
    }

    [AvaloniaFact]
    public async Task InspectorRowsComeFromMessageStatistics()
    {
        var (factory, vm) = await ConnectedAsync();
        await using var _ = vm;
        // The inspector is turned on before the heartbeat is sent, so that heartbeat arrives while
        // it is active.
        vm.Tools.IsActive = true;
        factory.Fc!.Heartbeat();

        await Until(() => vm.Tools.Messages.Any(m => m.Name == "HEARTBEAT"));
        var row = vm.Tools.Messages.First(m => m.Name == "HEARTBEAT");
        Assert.Equal(0u, row.MessageId);
        Assert.Equal("1 Hz", row.ExpectedText);
        // The payload starts with the four zero bytes of the MAVLink heartbeat's custom mode, then
        // type 2, autopilot 3 and base mode 1 as FakeFc sends them.
        Assert.StartsWith("00 00 00 00 02 03 01", row.LastPayloadHex);
        Assert.StartsWith("수용 ", vm.Tools.FramesSummaryText);
        vm.Tools.IsActive = false;
    }

    [AvaloniaFact]
    public async Task FcMessageLogFiltersWarningsAndClears()
    {
        var (factory, vm) = await ConnectedAsync();
        await using var _ = vm;
        // Severity 6 is informational and 4 is a warning on MAVLink's severity scale, so only the
        // second text passes the warnings-only filter.
        factory.Fc!.StatusText(6, "EKF ready");
        factory.Fc.StatusText(4, "PreArm: RC not found");
        await Until(() => vm.Tools.FilteredLogs.Count == 2);

        vm.Tools.FilterWarningsOnly = true;
        Assert.Equal("PreArm: RC not found", Assert.Single(vm.Tools.FilteredLogs).Text);

        vm.Tools.ClearLogsCommand.Execute(null);
        Assert.Empty(vm.Tools.FilteredLogs);
    }

    [AvaloniaFact]
    public async Task LogIsListedAndDownloadedIntoPickedFolder()
    {
        var (factory, vm) = await ConnectedAsync();
        await using var _ = vm;
        string folder = NewFolder();
        vm.FileDialogs = new FolderDialogs(folder);
        var logs = vm.Tools.LogDownload;
        // 31 is odd, so i * 31 truncated to a byte gives 200 distinct values, and a chunk stored
        // at the wrong offset fails the byte comparison.
        byte[] log = Enumerable.Range(0, 200).Select(i => (byte)(i * 31)).ToArray();

        var listing = logs.ListLogsCommand.ExecuteAsync(null);
        // The LOG_ENTRY payload starts zero-filled; id 1, log count 1 and size 200 are written
        // little-endian at the offsets MavlinkPayloads gives.
        var entry = new byte[MavlinkPayloads.LogEntry.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(MavlinkPayloads.LogEntry.Id), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(MavlinkPayloads.LogEntry.NumLogs), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(MavlinkPayloads.LogEntry.Size), (uint)log.Length);
        factory.Fc!.Send(MavlinkMessageIds.LogEntry, entry);
        await listing;
        Assert.Equal(1, Assert.Single(logs.Logs).Id);

        var download = logs.DownloadLogCommand.ExecuteAsync(null);
        // Chunks of 90 bytes, the size of LOG_DATA's data field, start at offsets 0, 90 and 180;
        // the last one is Math.Min(90, 200 - 180) = 20 bytes.
        for (int offset = 0; offset < log.Length; offset += 90)
            factory.Fc.Send(MavlinkMessageIds.LogData, FakeFc.LogData(1, offset, log.AsSpan(offset, Math.Min(90, log.Length - offset))));
        await download;

        Assert.Equal("100.0%", logs.ProgressPercentText);
        // The saved file goes into the picked folder, and its name begins with "fpgafc-log-" and
        // the log id.
        Assert.StartsWith(Path.Combine(folder, "fpgafc-log-1-"), logs.SavedFilePath);
        Assert.Equal(log, File.ReadAllBytes(logs.SavedFilePath));
    }

    /// <summary>펌웨어 업로드를 시작하고, 열린 직렬 링크에서 부트로더 역을 한다 — 이미지에는 <paramref name="imageReply"/>로 답한다.</summary>
    private static async Task<FirmwareUploadViewModel> UploadAsync(string imageReply, bool toEnd)
    {
        var factory = new FcPortFactory();
        MainViewModel vm = factory.NewViewModel();
        string folder = NewFolder();
        byte[] image = Enumerable.Range(0, 1001).Select(i => (byte)(i * 7 & 0x7F)).ToArray();
        byte[] xip = Enumerable.Range(0, 300).Select(i => (byte)(i & 0x7F)).ToArray();
        byte[] meta = Encoding.ASCII.GetBytes("ATC_RAT_RLL_P float 0.135\n");
        File.WriteAllBytes(Path.Combine(folder, FirmwareBundle.ImageFileName), image);
        File.WriteAllBytes(Path.Combine(folder, FirmwareBundle.FlashBlobFileName), xip);
        File.WriteAllBytes(Path.Combine(folder, FirmwareBundle.ParameterMetadataFileName), meta);
        vm.FileDialogs = new FolderDialogs(folder);
        var upload = vm.Tools.FirmwareUpload;
        await upload.PickFolderCommand.ExecuteAsync(null);
        upload.IsDisarmedConfirmed = true;
        upload.IsPropsRemovedConfirmed = true;

        var run = upload.StartUploadCommand.ExecuteAsync(null);
        // The serial end exists only once the upload has opened the port, so the script waits for
        // it before reading anything.
        await Until(() => factory.Fc is not null);
        FcEnd fc = factory.Fc!;
        int at = 0;
        // Expect searches Received only from at onward and moves at past each match, so expected
        // texts must arrive in script order; matching "bootloader\r\n" at index 0 sets at to 12.
        async Task Expect(string text)
        {
            await Until(() => fc.Received.IndexOf(text, at, StringComparison.Ordinal) >= 0);
            at = fc.Received.IndexOf(text, at, StringComparison.Ordinal) + text.Length;
        }

        await Expect("bootloader\r\n");
        fc.SendText("Awaiting neorv32_exe.bin... ");
        // Latin-1 maps each byte to one character, so the packaged image can be matched byte for
        // byte as text.
        await Expect(Encoding.Latin1.GetString(FirmwareImage.Package(image)));
        fc.SendText(imageReply);
        // When toEnd is false the script stops after the image reply, and the upload has to finish
        // by itself on its failure path.
        if (toEnd)
        {
            await Expect("s");
            fc.SendText("s\r\nWrite 0x000003EC bytes to SPI flash @0x00400000 (y/n)? ");
            await Expect("y");
            fc.SendText("y\r\nFlashing... OK\r\n");
            await Expect("e");
            fc.SendText("e\r\nBooting from 0x00000000...\r\n\r\nfpgaFC firmware\r\nCPU Frequency: 100000000 Hz\r\nfpgaFC> ");
            // The xipload command carries the blob length and its CRC-32 as eight lowercase hex
            // digits and ends in a carriage return, here "xipload 300 " followed by the checksum.
            await Expect($"xipload {xip.Length} {Crc32.Compute(xip):x8}\r");
            fc.SendText("READY\r\n");
            await Expect(Encoding.Latin1.GetString(xip));
            fc.SendText("XIP OK\r\nfpgaFC> ");
            await Expect($"parammeta {meta.Length} {Crc32.Compute(meta):x8}\r");
            fc.SendText("READY\r\n");
            await Expect(Encoding.Latin1.GetString(meta));
            fc.SendText("META OK\r\nfpgaFC> ");
        }
        // The view model is disposed before upload is returned, which closes the link while the
        // upload's stage and result state can still be asserted.
        await run;
        await vm.DisposeAsync();
        return upload;
    }

    [AvaloniaFact]
    public async Task FirmwareUploadRunsEveryStageToDone()
    {
        // An "OK" reply followed by the bootloader banner and prompt lets the script run through
        // flashing, booting and both blob uploads.
        var upload = await UploadAsync("OK\r\n<< NEORV32 Bootloader >>\r\nCMD:> ", toEnd: true);

        Assert.True(upload.IsSuccess);
        Assert.All(upload.Stages, s => Assert.True(s.IsCompleted));
        Assert.Equal(FirmwareUploadStage.Done, upload.Stages[^1].Stage);
    }

    [AvaloniaFact]
    public async Task FirmwareUploadFailsAtImageStageOnError()
    {
        // An error reply to the image must fail the image stage and leave the bootloader stage
        // complete.
        var upload = await UploadAsync("ERROR: checksum\r\nCMD:> ", toEnd: false);

        Assert.True(upload.IsFailed);
        Assert.Contains("ERROR", upload.FailureMessage);
        Assert.True(upload.Stages.Single(s => s.Stage == FirmwareUploadStage.UploadImage).IsFailed);
        Assert.True(upload.Stages.Single(s => s.Stage == FirmwareUploadStage.EnterBootloader).IsCompleted);
    }

    [AvaloniaFact]
    public async Task ToolsTabOpensAndRunsInspectorWhileShown()
    {
        await using MainViewModel vm = new FcPortFactory().NewViewModel();
        var window = new MainWindow { DataContext = vm, Width = 1400, Height = 900 };
        window.Show();
        vm.SelectTab(MainTab.Tools);
        // RunJobs drains the dispatcher queue, so the tab's view is created and bound before the
        // visual tree is searched.
        Dispatcher.UIThread.RunJobs();

        var tab = window.GetVisualDescendants().OfType<ToolsTab>().Single();
        Assert.NotNull(tab.FindControl<ListBox>("InspectorList"));
        Assert.True(vm.Tools.IsActive);

        vm.SelectTab(MainTab.Overview);
        Dispatcher.UIThread.RunJobs();
        // Switching away from the tools tab must turn the inspector off again.
        Assert.False(vm.Tools.IsActive);
        window.Close();
    }
}
