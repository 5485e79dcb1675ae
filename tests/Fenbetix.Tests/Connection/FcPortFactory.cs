/*
 * Supplies the fake serial side for view-model tests. FcPortFactory reports a single port and, on
 * each open, creates a fresh FcEnd and hands the app that FcEnd's GcsEnd half. FcEnd runs a
 * background pump that keeps every byte the app sends as Latin-1 text. The pump also parses
 * MAVLink frames from the same bytes and answers parameter-list, parameter-set and COMMAND_LONG
 * requests. Tests push heartbeats, status text or raw text through the same FcEnd. Fc and Opens
 * change on every open, so after a reconnect the earlier FcEnd is no longer referenced.
 */
using System.Text;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core.FpgaFc;
using Fenbetix.Core.Mavlink;
using Fenbetix.Core.Settings;
using Fenbetix.Tests.Protocol;
using Fenbetix.ViewModels;

namespace Fenbetix.Tests.Connection;

/// <summary>
/// 직렬 포트 "fc" 하나를 내놓는 링크 팩토리. 열 때마다 새 메모리 링크를 만들고, 테스트가 그 FC 끝(<see cref="Fc"/>)을 쥔다.
/// </summary>
internal sealed class FcPortFactory : ILinkFactory
{
    public const string Port = "fc";

    public bool MavlinkOnly { get; init; }

    public FcEnd? Fc { get; private set; }

    public int Opens { get; private set; }

    public bool Supports(LinkKind kind) => true;

    /// <summary>
    /// Returns the same single serial endpoint on every call, with Port as both its name and label
    /// and with the MavlinkOnly flag.
    /// </summary>
    public ValueTask<IReadOnlyList<LinkEndpoint>> DiscoverAsync(CancellationToken cancellationToken) =>
        ValueTask.FromResult<IReadOnlyList<LinkEndpoint>>([new LinkEndpoint(LinkKind.Serial, Port, 0, Port, MavlinkOnly: MavlinkOnly)]);

    /// <summary>
    /// Each open adds one to Opens and swaps in a new FcEnd, so the returned link always belongs to
    /// the newest pair.
    /// </summary>
    public ValueTask<ILink> OpenAsync(LinkEndpoint endpoint, CancellationToken cancellationToken)
    {
        Opens++;
        Fc = new FcEnd();
        return ValueTask.FromResult<ILink>(Fc.GcsEnd);
    }

    /// <summary>이 팩토리로 만든 MainViewModel, 직렬 "fc" 포트가 골라진 채.</summary>
    public MainViewModel NewViewModel()
    {
        // Settings go to a temp file named by a fresh GUID, so no two view models share saved
        // settings.
        var vm = new MainViewModel(this, ParameterMetadataTable.LoadEmbedded(), null,
            new AppSettingsStore(Path.Combine(Path.GetTempPath(), "fenbetix-test-" + Guid.NewGuid().ToString("N") + ".json")));
        vm.Mode = ConnectionMode.Serial;
        vm.SerialPort = Port;
        return vm;
    }

}

/// <summary>
/// 링크의 FC 끝: 받은 바이트를 글로 모으고, 파라미터 목록·쓰기·플래시 저장·판 요청에 파라미터 하나(ATC_RAT_RLL_P)로 답한다.
/// </summary>
internal sealed class FcEnd
{
    private readonly MemoryLink _fcEnd = new();
    /// <summary>
    /// Frames sent from here carry system and component id 1, as MavlinkFramingTests shows for the
    /// same writer arguments.
    /// </summary>
    private readonly MavlinkFrameWriter _writer = new(1, 1);
    /// <summary>
    /// Collects everything the app wrote. The pump task appends to it while tests read it, so every
    /// access locks it.
    /// </summary>
    private readonly StringBuilder _text = new();

    public FcEnd()
    {
        // GcsEnd is created by its property initializer before this body runs, so it can be peered
        // here. The pump starts only after both halves are linked.
        GcsEnd.Peer = _fcEnd;
        _fcEnd.Peer = GcsEnd;
        _ = Task.Run(PumpAsync);
    }

    public MemoryLink GcsEnd { get; } = new();

    /// <summary>지상국이 보낸 모든 바이트(Latin-1).</summary>
    public string Received
    {
        // The copy is taken under the lock, so a test sees a consistent snapshot while the pump
        // keeps appending.
        get { lock (_text) return _text.ToString(); }
    }

    public void Send(uint messageId, byte[] payload) =>
        _fcEnd.WriteAsync(_writer.Build(messageId, payload), CancellationToken.None);

    /// <summary>
    /// Sends raw bytes with no MAVLink framing, as a console or bootloader would print them.
    /// </summary>
    public void SendText(string text) => _fcEnd.WriteAsync(Encoding.ASCII.GetBytes(text), CancellationToken.None);

    /// <summary>
    /// The first byte argument is 1, or 129 when armed, which adds bit 128.
    /// </summary>
    public void Heartbeat(bool armed = false) => Send(MavlinkMessageIds.Heartbeat, FakeFc.Heartbeat((byte)(armed ? 128 | 1 : 1), 0));

    public void StatusText(byte severity, string text)
    {
        var payload = new byte[MavlinkPayloads.StatusText.Length];
        payload[MavlinkPayloads.StatusText.Severity] = severity;
        // Writes the text into the fixed-size text field of the zeroed payload, after setting the
        // severity byte.
        MavlinkFrameWriter.WriteFixedString(payload.AsSpan(MavlinkPayloads.StatusText.Text, MavlinkPayloads.StatusText.TextLength), text);
        Send(MavlinkMessageIds.StatusText, payload);
    }

    /// <summary>FC 쪽에서 링크를 끊는다 — 지상국의 읽기가 0을 받는다.</summary>
    public void Close() => GcsEnd.Close();

    /// <summary>
    /// Loops until a read returns 0 or less. One parser serves the whole loop, so a frame split
    /// across two reads can be completed by the second.
    /// </summary>
    private async Task PumpAsync()
    {
        var parser = new MavlinkParser();
        var buffer = new byte[1024];
        int read;
        while ((read = await _fcEnd.ReadAsync(buffer, CancellationToken.None)) > 0)
        {
            // Latin-1 maps each byte to one char, so frame bytes keep their length and the text
            // commands between frames stay searchable.
            lock (_text) _text.Append(Encoding.Latin1.GetString(buffer, 0, read));
            foreach (var frame in parser.Push(buffer.AsSpan(0, read)))
                Answer(frame);
        }
    }

    /// <summary>
    /// Only the cases below get a reply; any other message is logged and left unanswered.
    /// </summary>
    private void Answer(MavlinkFrame frame)
    {
        switch (frame.MessageId)
        {
            // Reports a one-parameter table: total count 1, index 0.
            case MavlinkMessageIds.ParamRequestList:
                Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue("ATC_RAT_RLL_P", 0.135f, 1, 0));
                break;
            case MavlinkMessageIds.ParamSet:
                // Echoes back the requested name and value as the new parameter value.
                Send(MavlinkMessageIds.ParamValue, FakeFc.ParamValue(
                    frame.ReadString(MavlinkPayloads.ParamSet.Id, MavlinkPayloads.ParamSet.IdLength),
                    frame.ReadFloat(MavlinkPayloads.ParamSet.Value), 1, 0));
                break;
            // The guarded REQUEST_MESSAGE case is placed before the plain COMMAND_LONG case. It
            // answers with an all-zero AUTOPILOT_VERSION payload instead of an ack.
            case MavlinkMessageIds.CommandLong when frame.ReadU16(MavlinkPayloads.CommandLong.Command) == MavCommands.RequestMessage:
                Send(MavlinkMessageIds.AutopilotVersion, new byte[MavlinkPayloads.AutopilotVersion.Length]);
                break;
            case MavlinkMessageIds.CommandLong:
                // Any other command is acknowledged as accepted, with its own command id.
                Send(MavlinkMessageIds.CommandAck, FakeFc.CommandAck(frame.ReadU16(MavlinkPayloads.CommandLong.Command), MavResult.Accepted));
                break;
        }
    }
}
