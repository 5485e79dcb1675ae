using System.Text;
using Fenbetix.Abstractions.Link;
using Fenbetix.Core.Firmware;

namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// USB 단장(CLI) 모드 출입. 연결에서 MAVLink HEARTBEAT가 보이지 않으면 한 줄 <c>mavlink usb</c>로 MAVLink 모드에 들어가고,
/// <c>exit</c> 줄로 나온다.
/// </summary>
public static class UsbConsoleMode
{
    /// <summary>MAVLink HEARTBEAT를 기다리는 겨를.</summary>
    public static readonly TimeSpan HeartbeatGrace = TimeSpan.FromSeconds(1.5);

    /// <summary>돌아오기 전에 남은 지원단 출력을 흘려보내는 휴지.</summary>
    public static readonly TimeSpan ExitSettle = TimeSpan.FromMilliseconds(300);

    /// <summary>MAVLink 모드로 들어가는 줄.</summary>
    public static ReadOnlyMemory<byte> EnterCommand { get; } = Encoding.ASCII.GetBytes("\r\nmavlink usb\r\n");

    /// <summary>MAVLink 모드에서 나오는 줄.</summary>
    public static ReadOnlyMemory<byte> ExitCommand { get; } = Encoding.ASCII.GetBytes("exit\r\n");

    /// <summary><see cref="HeartbeatGrace"/> 동안 HEARTBEAT·끊긴 회선·부트로더를 기다린다. 그중 하나가 보이면 <c>false</c>다. 아무것도 보이지 않으면 <c>mavlink usb</c> 한 줄을 보내 들어가고 <c>true</c>다.</summary>
    public static async Task<bool> EnsureMavlinkAsync(
        FpgaFcProtocol protocol, ILink link, TimeProvider? timeProvider = null, CancellationToken cancellationToken = default,
        BootloaderDetector? bootloader = null)
    {
        var time = timeProvider ?? TimeProvider.System;
        // The TimeProvider drives both the deadline and the 50 ms delays, so a fake provider
        // controls the whole wait.
        var deadline = time.GetUtcNow() + HeartbeatGrace;
        while (time.GetUtcNow() < deadline)
        {
            // Any one of these means no line is written; a heartbeat means MAVLink is already
            // flowing.
            if (protocol.LastHeartbeat is not null || protocol.IsLinkClosed || bootloader?.IsDetected == true)
                return false;
            await Task.Delay(TimeSpan.FromMilliseconds(50), time, cancellationToken);
        }
        // Checked once more because a sign may arrive during the last delay, after the deadline
        // has passed.
        if (protocol.LastHeartbeat is not null || protocol.IsLinkClosed || bootloader?.IsDetected == true)
            return false;
        await link.WriteAsync(EnterCommand, cancellationToken);
        // True only means the line was written; MAVLink traffic is not confirmed here.
        return true;
    }

    /// <summary>한 줄 <c>exit</c>를 보내 MAVLink 모드에서 나온다 — 약간 기다려 지원단의 마지막 출력을 흘려보낸다. 보내지 못하면 <c>false</c>다.</summary>
    public static async Task<bool> ExitAsync(ILink link, CancellationToken cancellationToken = default)
    {
        try
        {
            await link.WriteAsync(ExitCommand, cancellationToken);
            // A cancel during this wait also returns false, even though the exit line was already
            // sent.
            await Task.Delay(ExitSettle, cancellationToken);
            return true;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException
            or System.Net.Sockets.SocketException or OperationCanceledException)
        {
            return false;
        }
    }
}
