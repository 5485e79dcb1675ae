/*
 * Plays the flight controller behind MainViewModel for the parameter tests. It is the view model's
 * link factory, handing out the near end of a MemoryLink pair, and also its file dialogs,
 * recording saved text and serving OpenText. The constructor takes every descriptor in the
 * embedded metadata table as the FC's parameter list, with defaults or 0 as values, then starts
 * two loops: BeatAsync sends a heartbeat every 100 ms and PumpAsync answers version requests,
 * commands, list and single reads, writes and FTP reads. Tests set Armed, Ftp, SaveResult, Lost
 * and Adjust to steer the replies, and read Values, ListRequests and SavedText to check what
 * arrived.
 */
using System.Buffers.Binary;
using Fenbetix.Abstractions.Files;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using Fenbetix.Core.Settings;
using Fenbetix.Tests.Protocol;
using Fenbetix.ViewModels;
using FtpPayload = Fenbetix.Core.Mavlink.MavlinkPayloads.FileTransferProtocol;
using static Fenbetix.Tests.TestApp;

namespace Fenbetix.Tests.Parameters;

/// <summary>
/// MainViewModel이 직렬 포트로 여는 메모리 링크 저편의 FC: 하트비트, 목록·FTP 읽기, 쓰기, 저장, 재부팅에 답한다.
/// 파라미터는 설명표의 전부이고 값은 기본값이다. 파일 대화상자 노릇도 한다.
/// </summary>
internal sealed class ParametersFc : ILinkFactory, IFileDialogs, IAsyncDisposable
{
    private readonly MemoryLink _fcEnd = new();
    private readonly MemoryLink _gcsEnd = new();
    private readonly MavlinkFrameWriter _writer = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _pump;
    private readonly Task _beat;
    /// <summary>
    /// Heartbeats pause until this time; its default lets them start at once, and a reboot command
    /// moves it two seconds ahead.
    /// </summary>
    private DateTime _quietUntil;

    public ParametersFc()
    {
        _fcEnd.Peer = _gcsEnd;
        _gcsEnd.Peer = _fcEnd;
        var descriptors = ParameterMetadataTable.LoadEmbedded().Describe().ToList();
        Names = [.. descriptors.Select(d => d.Name)];
        // Parameters without a default start at 0, and values are held as float, as PARAM_VALUE
        // carries them.
        Values = [.. descriptors.Select(d => (float)(d.Default ?? 0))];
        _pump = Task.Run(PumpAsync);
        _beat = Task.Run(BeatAsync);
    }

    public string[] Names { get; }
    public float[] Values { get; }
    public bool Armed { get; set; }
    /// <summary>
    /// Init-only, so it is set in the object initializer, before ConnectAsync triggers the version
    /// request that reports it.
    /// </summary>
    public bool Ftp { get; init; }
    public MavResult SaveResult { get; set; } = MavResult.Accepted;
    /// <summary>목록 읽기에서 끝내 보내지 않는 번호.</summary>
    public HashSet<int> Lost { get; } = [];
    /// <summary>쓰기 요청에 FC가 실제로 받아들이는 값.</summary>
    public Func<string, float, float> Adjust { get; set; } = (_, value) => value;
    public int ListRequests { get; private set; }
    public string? SavedText { get; private set; }
    public string OpenText { get; set; } = "";

    /// <summary>
    /// Array.IndexOf gives -1 for an unknown name, so such a lookup throws.
    /// </summary>
    public float this[string name] => Values[Array.IndexOf(Names, name)];

    /// <summary>FC에 연결하고 자동 읽기가 끝난 MainViewModel.</summary>
    public async Task<MainViewModel> ConnectAsync()
    {
        var vm = new MainViewModel(this, ParameterMetadataTable.LoadEmbedded(), null,
            new AppSettingsStore(Path.Combine(Path.GetTempPath(), "fenbetix-test-" + Guid.NewGuid().ToString("N") + ".json")))
        {
            Mode = ConnectionMode.Serial,
            SerialPort = "mem0",
            FileDialogs = this,
        };
        await vm.ConnectCommand.ExecuteAsync(null);
        // Connecting starts an automatic read; parameters present and not busy means that read has
        // finished.
        await Until(() => vm.HasParameters && !vm.IsBusy);
        return vm;
    }


    /// <summary>
    /// Accepts every link kind, and discovery always lists the one mem0 serial endpoint that
    /// ConnectAsync selects.
    /// </summary>
    public bool Supports(LinkKind kind) => true;

    public ValueTask<IReadOnlyList<LinkEndpoint>> DiscoverAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult<IReadOnlyList<LinkEndpoint>>([new LinkEndpoint(LinkKind.Serial, "mem0", 115200, "mem0")]);

    /// <summary>
    /// Every open returns the same near-end object.
    /// </summary>
    public ValueTask<ILink> OpenAsync(LinkEndpoint endpoint, CancellationToken cancellationToken) =>
        ValueTask.FromResult<ILink>(_gcsEnd);

    public Task<string?> SaveTextAsync(string title, string suggestedFileName, string fileTypeName, string extension,
        string content, CancellationToken cancellationToken)
    {
        // Keeps only the content and returns the suggested name as the chosen file.
        SavedText = content;
        return Task.FromResult<string?>(suggestedFileName);
    }

    public Task<(string FileName, string Content)?> OpenTextAsync(string title, string fileTypeName, string extension,
        CancellationToken cancellationToken) => Task.FromResult<(string, string)?>(("backup.param", OpenText));

    public Task<string?> PickFolderAsync(string title, CancellationToken cancellationToken) => Task.FromResult<string?>(null);

    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the heartbeat loop, and closing the FC end's queue makes its next read
        // return 0 and ends the pump, so both awaits complete.
        _stop.Cancel();
        _fcEnd.Close();
        await _pump;
        await _beat;
    }

    private void Send(uint messageId, byte[] payload) => _fcEnd.WriteAsync(_writer.Build(messageId, payload), CancellationToken.None);

    private void SendParam(int index) => Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue(Names[index], Values[index], Names.Length, index));

    private async Task BeatAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // During a simulated reboot no heartbeat is sent, so the view model sees the FC go
            // quiet.
            if (DateTime.UtcNow >= _quietUntil)
                Send(MavlinkMessageIds.Heartbeat, FakeFc.Heartbeat((byte)(Armed ? 128 | 1 : 1), 0));
            try { await Task.Delay(100, _stop.Token); } catch (OperationCanceledException) { }
        }
    }

    private async Task PumpAsync()
    {
        var parser = new MavlinkParser();
        var buffer = new byte[1024];
        // The FTP file is built once from the starting values with every entry typed Float; later
        // writes do not change it.
        var pack = ParamPack.Build([.. Names.Select((n, i) => new ParamPackEntry(n, Values[i], ParamPackType.Float))]);
        int read;
        while ((read = await _fcEnd.ReadAsync(buffer, CancellationToken.None)) > 0)
        {
            foreach (var frame in parser.Push(buffer.AsSpan(0, read)))
            {
                switch (frame.MessageId)
                {
                    case MavlinkMessageIds.CommandLong:
                        var command = frame.ReadU16(MavlinkPayloads.CommandLong.Command);
                        // A message request is answered with AUTOPILOT_VERSION whose capabilities
                        // carry the FTP bit only when Ftp is set, and that bit decides whether the
                        // view model reads by FTP or by list.
                        if (command == MavCommands.RequestMessage)
                        {
                            var version = new byte[MavlinkPayloads.AutopilotVersion.Length];
                            BinaryPrimitives.WriteUInt64LittleEndian(version, Ftp ? MavlinkPayloads.AutopilotVersion.CapabilityFtp : 0);
                            Send(MavlinkMessageIds.AutopilotVersion, version);
                            break;
                        }
                        // Other commands get an Accepted ack, except flash storage, which is
                        // answered with SaveResult.
                        if (command == MavCommands.PreflightRebootShutdown) _quietUntil = DateTime.UtcNow.AddSeconds(2);
                        Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(command,
                            command == MavCommands.PreflightStorage ? SaveResult : MavResult.Accepted));
                        break;
                    case MavlinkMessageIds.ParamRequestList:
                        // Indices in Lost are skipped here and on single re-reads too, so a read
                        // that needs them never completes.
                        ListRequests++;
                        for (int i = 0; i < Names.Length; i++)
                            if (!Lost.Contains(i)) SendParam(i);
                        break;
                    case MavlinkMessageIds.ParamRequestRead:
                        int index = frame.ReadI16(MavlinkPayloads.ParamRequestRead.Index);
                        if (!Lost.Contains(index)) SendParam(index);
                        break;
                    case MavlinkMessageIds.ParamSet:
                        // Applies Adjust to the written value and echoes what was stored, which is
                        // how the view model learns of an FC adjustment; with a cap at 60, writing
                        // 70 stores and echoes 60.
                        int at = Array.IndexOf(Names, frame.ReadString(MavlinkPayloads.ParamSet.Id, MavlinkPayloads.ParamSet.IdLength));
                        Values[at] = Adjust(Names[at], frame.ReadFloat(MavlinkPayloads.ParamSet.Value));
                        SendParam(at);
                        break;
                    case MavlinkMessageIds.FileTransferProtocol:
                        var opcode = (MavFtpOpcode)frame.ReadU8(FtpPayload.Opcode);
                        var offset = (int)frame.ReadU32(FtpPayload.Offset);
                        // OpenFileRO is acknowledged with the pack length as a 4-byte
                        // little-endian size; ReadFile returns at most one FTP data block from the
                        // requested offset, shorter near the end of the pack; other opcodes get no
                        // reply.
                        var size = new byte[4];
                        BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)pack.Length);
                        if (opcode == MavFtpOpcode.OpenFileRO)
                            Send(MavlinkMessageIds.FileTransferProtocol, FakeFc.FtpReply(frame, MavFtpOpcode.Ack, 1, size));
                        else if (opcode == MavFtpOpcode.ReadFile)
                            Send(MavlinkMessageIds.FileTransferProtocol, FakeFc.FtpReply(frame, MavFtpOpcode.Ack, 1,
                                pack.AsSpan(offset, Math.Min(FtpPayload.DataLength, pack.Length - offset))));
                        break;
                }
            }
        }
    }
}
