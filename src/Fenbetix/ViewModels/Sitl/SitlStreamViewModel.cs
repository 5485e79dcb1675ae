using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Fenbetix.Core.Sitl;

namespace Fenbetix.ViewModels.Sitl;

/// <summary>
/// SITL 입력 포트에 프레임을 주기마다 보내는 뷰모델(조종기·GPS)의 공통 부분 — 송신 켜기, 상태 글, 송신기 시작·정지.
/// </summary>
public abstract partial class SitlStreamViewModel : ObservableObject, IAsyncDisposable
{
    private SitlTcpStreamer? _streamer;

    protected SitlStreamViewModel(SitlViewModel owner)
    {
        Owner = owner;
    }

    protected SitlViewModel Owner { get; }

    [ObservableProperty]
    private bool _isSendEnabled;

    [ObservableProperty]
    private string _status = "보내지 않음";

    /// <summary>지금 보낼 프레임.</summary>
    public abstract byte[] BuildFrame();

    /// <summary>송신 여부와 fc_sitl 실행 상태에 맞춰 송신을 시작하거나 멈춘다.</summary>
    public abstract Task UpdateAsync();

    /// <summary><paramref name="wanted"/>에 맞춰 <paramref name="label"/> 포트로 송신을 시작하거나, 멈추고 <paramref name="idleStatus"/>를 보인다.</summary>
    protected async Task SetSendingAsync(bool wanted, string label, int port, TimeSpan period, string idleStatus)
    {
        // No-op when the state already matches, so repeated updates never restart a running
        // streamer.
        if (wanted == (_streamer is not null))
        {
            return;
        }
        if (!wanted)
        {
            await StopAsync();
            Status = idleStatus;
            return;
        }
        // The field is assigned before Start, so events from this streamer pass the identity check
        // below.
        SitlTcpStreamer streamer = _streamer = new SitlTcpStreamer("127.0.0.1", port, period, BuildFrame);
        // 멈춘 뒤에 늦게 온 연결 소식은 상태를 덮지 않는다.
        streamer.ConnectionChanged += (connected, reason) => Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_streamer, streamer))
            {
                Status = connected ? $"{label} {port}에 보내는 중" : $"{label} {port}에 연결하는 중…" + (reason is null ? string.Empty : $" ({reason})");
            }
        });
        // Set before Start, so a connection event posted by the streamer overwrites it rather than
        // the reverse.
        Status = $"{label} {port}에 연결하는 중…";
        streamer.Start();
    }

    partial void OnIsSendEnabledChanged(bool value)
    {
        // Not awaited. The pacing warning is refreshed right away from IsSendEnabled, without
        // waiting for the streamer to start or stop.
        _ = UpdateAsync();
        Owner.RefreshPacingWarning();
    }

    private async Task StopAsync()
    {
        // The field is cleared before the await. Events still posted by the old streamer then fail
        // the identity check, and a new SetSendingAsync sees no streamer.
        SitlTcpStreamer? streamer = _streamer;
        _streamer = null;
        if (streamer is not null)
        {
            await streamer.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
