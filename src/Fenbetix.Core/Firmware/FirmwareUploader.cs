/*
 * Uploads flight controller firmware over an ILink as a fixed sequence of console exchanges, where
 * each failed or timed-out reply throws FirmwareUploadException with a stage and recovery advice.
 * UploadAsync packages the image, opens one ConsoleReader for the whole run, and tracks the last
 * reported stage so that a link IOException or TimeoutException is rewrapped under the right
 * stage. UploadCoreAsync enters the bootloader (partly skipped depending on the start point),
 * streams the image, sends "s" and then "y" to write flash, and sends "e" to start the
 * application. It then pushes two CRC-tagged blocks through SendBlockAsync. ConsoleReader owns the
 * only read loop, and every wait searches its shared buffer and consumes up to the earliest match.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Fenbetix.Abstractions.Link;

namespace Fenbetix.Core.Firmware;

/// <summary>FC 펌웨어 올리기 — 활성 펌웨어 콘솔에서 <c>bootloader</c>로 부트로더에 들어간다 → 이미지 송출 →
/// <c>s</c>로 플래시 기록 → <c>e</c>로 새 펌웨어 시작 → 시작 메시지 대기 →
/// <c>xipload</c>/<c>parammeta</c>(각각 CRC-32 첨부). 여기는 그 순서를 비동기 예외로 표현한 것이다.</summary>
/// <remarks>
/// 각 단계의 유예는 <see cref="FirmwareUploadTimings"/>로 노출한다(FC·부트로더·링크 버전 차이로 조정할 수 있게).
/// 단계 진입·완료는 <see cref="FirmwareUploadStage"/>로 보고해 UI가 진행/원인별 안내를 보여 준다.</remarks>
public sealed class FirmwareUploader
{
    private readonly ILink _link;
    /// <summary>
    /// Used only by SendBlockAsync, which also pauses for ChunkGap after every chunk.
    /// ImageWriteChunk is used for the bootloader image, which is sent without pauses.
    /// </summary>
    private const int ChunkSize = 256;   // 블록은 256바이트씩 보낸다
    internal const int ImageWriteChunk = 1024;   // 이미지 바이트는 1KiB씩

    private readonly FirmwareUploadTimings _t;

    public FirmwareUploader(ILink link, FirmwareUploadTimings? timings = null)
    {
        _link = link;
        // A null timings argument falls back to a default FirmwareUploadTimings instance.
        _t = timings ?? new FirmwareUploadTimings();
    }

    /// <summary>
    /// 활성 펌웨어에서 시작해 업로드한다.
    /// </summary>
    public Task UploadAsync(
        FirmwareBundle bundle,
        IProgress<FirmwareUploadProgress>? progress,
        CancellationToken cancellationToken) =>
        UploadAsync(bundle, progress, FirmwareUploadStart.Application, cancellationToken);

    /// <summary>
    /// 선택한 지점에서 업로드를 시작한다.
    /// </summary>
    public async Task UploadAsync(
        FirmwareBundle bundle,
        IProgress<FirmwareUploadProgress>? progress,
        FirmwareUploadStart start,
        CancellationToken cancellationToken)
    {
        // Packaging runs before the ConsoleReader exists, so if it throws, no read loop is ever
        // started on the link.
        byte[] image = FirmwareImage.Package(bundle.Image);
        // await using disposes the reader, which stops its read loop, on every exit path,
        // including exceptions.
        await using var console = new ConsoleReader(_link);

        // Starts at EnterBootloader so that a link failure before the first Report still has a
        // stage. The lambda passed below updates it on each Report.
        var stage = FirmwareUploadStage.EnterBootloader;
        // Only IOException and TimeoutException are rewrapped. Cancellation and
        // FirmwareUploadException pass through unchanged.
        try
        {
            await UploadCoreAsync(console, bundle, image, progress, start,
                s => stage = s, cancellationToken);
        }
        catch (Exception ex) when (ex is System.IO.IOException or TimeoutException)
        {
            // 포트가 쓰기·읽기 도중 사라지면 링크 예외를 현재 단계의 업로드 예외로 바꾼다.
            throw new FirmwareUploadException(
                stage,
                "업로드 중 연결이 끊겼습니다: " + ex.Message,
                "USB 연결을 확인하고 다시 꽂으세요. " + FirmwareUploadRecovery.AfterInterruption(stage));
        }
    }

    private async Task UploadCoreAsync(
        ConsoleReader console,
        FirmwareBundle bundle,
        byte[] image,
        IProgress<FirmwareUploadProgress>? progress,
        FirmwareUploadStart start,
        Action<FirmwareUploadStage> enter,
        CancellationToken cancellationToken)
    {
        // 진입점이 다르면 부트로더가 이미 열려 있거나 이미지를 기다리는 중일 수 있어 선행 명령을 건너뛴다.
        void Report(FirmwareUploadStage stage, string message, double? fraction = null)
        {
            // The stage is recorded before progress is reported, so it stays accurate even when
            // progress is null.
            enter(stage);
            FirmwareUploader.Report(progress, stage, message, fraction);
        }

        switch (start)
        {
            case FirmwareUploadStart.BootloaderPrompt:
                Report(FirmwareUploadStage.EnterBootloader, "부트로더 프롬프트에서 업로드를 시작하는 중");
                // Sends " u" right away, because nextPoke starts at now, and again every PokeEvery
                // until "Awaiting" appears or BootloaderWait runs out.
                if (await console.WaitAsync(["Awaiting"], _t.BootloaderWait,
                        poke: " u"u8.ToArray(), pokeEvery: _t.PokeEvery,
                        cancellationToken: cancellationToken) is null)
                {
                    throw new FirmwareUploadException(
                        FirmwareUploadStage.EnterBootloader,
                        "부트로더가 응답하지 않았습니다.",
                        "부트로더가 Awaiting으로 답하지 않았습니다. 자동 부팅(8초)으로 이미 이전 펌웨어가 시작됐거나 부트로더가 멈췄을 수 있습니다. FC 전원을 껐다 켜고 다시 연결한 뒤 다시 하세요. 플래시는 바뀌지 않았습니다.");
                }
                break;
            case FirmwareUploadStart.BootloaderAwaitingImage:
                Report(FirmwareUploadStage.EnterBootloader, "부트로더가 이미지를 기다리는 중입니다");
                // No bytes are exchanged in this case, so cancellation is checked only here before
                // the image goes out.
                cancellationToken.ThrowIfCancellationRequested();
                break;
            default:
                // 활성 펌웨어에서 시작할 때만 명령열을 보낸다.
                Report(FirmwareUploadStage.EnterBootloader, "부트로더로 들어가는 중");
                await console.SendAsync("\r\nexit\r\n"u8.ToArray());
                // The exit command comes first, followed by a pause of ExitSettle before
                // "bootloader" is sent.
                await Task.Delay(_t.ExitSettle, cancellationToken);
                await console.SendAsync("\r\nbootloader\r\n"u8.ToArray());
                if (await console.WaitAsync(["Awaiting"], _t.BootloaderWait,
                        poke: " u"u8.ToArray(), pokeEvery: _t.PokeEvery,
                        cancellationToken: cancellationToken) is null)
                {
                    throw new FirmwareUploadException(
                        FirmwareUploadStage.EnterBootloader,
                        "부트로더가 응답하지 않았습니다.",
                        "FC가 시동(ARM) 상태이거나 다른 프로그램이 포트를 쓰고 있을 수 있습니다. 시동을 끄고 포트를 비운 뒤 다시 하세요. FC는 그대로 돌고 있습니다.");
                }
                break;
        }

        Report(FirmwareUploadStage.UploadImage, $"이미지 보내는 중 ({image.Length:N0}바이트)");
        // From here on cancellationToken is no longer passed, so the remaining steps run until
        // they complete, fail or time out.
        await Task.Delay(_t.BeforeImage, CancellationToken.None);

        for (int offset = 0; offset < image.Length; offset += ImageWriteChunk)
        {
            // For a 2500-byte image, the chunks are 1024, 1024 and 452 bytes, and the reported
            // fractions are 1024/2500 = 0.41, 2048/2500 = 0.82 and min(3072, 2500)/2500 = 1.0.
            int chunk = ImageWriteChunk < image.Length - offset ? ImageWriteChunk : image.Length - offset;
            await console.SendAsync(image.AsMemory(offset, chunk));
            Report(FirmwareUploadStage.UploadImage, "이미지 보내는 중",
                (double)Math.Min(offset + ImageWriteChunk, image.Length) / image.Length);
        }
        // Whichever of OK or ERROR appears first in the buffer wins. A timeout after ImageAck
        // gives null.
        string? ack = await console.WaitAsync(["OK", "ERROR"], _t.ImageAck);
        if (ack != "OK")
        {
            throw new FirmwareUploadException(
                FirmwareUploadStage.UploadImage,
                ack is null ? "이미지 전송 뒤 응답이 없습니다." : "부트로더가 이미지를 거부했습니다(ERROR).",
                ack is null
                    ? "부트로더가 이미지 바이트를 기다리며 멈췄을 수 있습니다. FC 전원을 껐다 켠 뒤 처음부터 하세요. 플래시의 이전 펌웨어는 그대로입니다."
                    : "부트로더 프롬프트에 있고 플래시의 이전 펌웨어는 그대로입니다. 다시 하세요.");
        }

        Report(FirmwareUploadStage.WriteFlash, "플래시에 기록하는 중");
        await console.SendAsync("s"u8.ToArray());   // 'y'와 함께 보내지 않는다 — 확인 질문('?')을 받은 뒤 'y'를 보낸다.
        // The flash write is confirmed only after the "?" prompt has been consumed.
        if (await console.WaitAsync(["?"], _t.FlashPrompt) is null)
        {
            throw new FirmwareUploadException(FirmwareUploadStage.WriteFlash,
                "플래시 기록 확인 질문이 오지 않았습니다.",
                "부트로더 프롬프트에 있고 플래시의 이전 펌웨어는 그대로입니다. 다시 하세요.");
        }

        await console.SendAsync("y"u8.ToArray());
        // Both ERROR and a FlashWrite timeout, which returns null, fail this check.
        if (await console.WaitAsync(["OK", "ERROR"], _t.FlashWrite) != "OK")
        {
            throw new FirmwareUploadException(FirmwareUploadStage.WriteFlash,
                "플래시 기록에 실패했습니다.",
                "플래시에 이전 또는 일부만 쓴 이미지가 있을 수 있습니다. FC를 리셋하기 전에 다시 하세요.");
        }

        Report(FirmwareUploadStage.StartApplication, "새 펌웨어 시작하는 중");
        await console.SendAsync("e"u8.ToArray());
        // Either marker counts as proof that the new firmware started.
        if (await console.WaitAsync(["CPU Frequency", "SAFE>"], _t.AppBanner) is null)
        {
            throw new FirmwareUploadException(FirmwareUploadStage.StartApplication,
                "새 펌웨어가 시작하지 않았습니다.",
                "새 이미지는 플래시에 있습니다. FC 전원을 껐다 켠 뒤 처음부터 다시 하세요.");
        }

        // Discards boot output received during AfterBanner, so that later marker searches see only
        // fresh replies.
        await console.DrainAsync(_t.AfterBanner);

        string? xip = await SendBlockAsync(console, Report, FirmwareUploadStage.FlashBlob,
            "xipload", bundle.FlashBlob, okMarker: "XIP OK", failMarker: "XIP FAIL", label: "플래시 블롭");
        // A null result means no READY or result marker arrived before the timeout.
        if (xip != "XIP OK")
        {
            throw new FirmwareUploadException(FirmwareUploadStage.FlashBlob,
                xip is null ? "플래시 블롭 응답이 없습니다." : "FC가 플래시 블롭을 거부했습니다(XIP FAIL).",
                "새 이미지와 이전 블롭이 섞여 SAFE MODE일 수 있습니다. 세 파일이 같은 빌드인지 확인하고 다시 하세요.");
        }

        await console.DrainAsync(_t.AfterBlob);

        string? meta = await SendBlockAsync(console, Report, FirmwareUploadStage.ParameterMetadata,
            "parammeta", bundle.ParameterMetadata, okMarker: "META OK", failMarker: "META FAIL", label: "파라미터 메타");
        if (meta != "META OK")
        {
            throw new FirmwareUploadException(FirmwareUploadStage.ParameterMetadata,
                meta is null ? "파라미터 메타 응답이 없습니다." : "FC가 파라미터 메타를 거부했습니다(META FAIL).",
                "펌웨어는 돌지만 파라미터 프로토콜을 거부합니다. 세 파일이 같은 빌드인지 확인하고 다시 하세요.");
        }

        Report(FirmwareUploadStage.Done, "펌웨어 업로드 끝 — FC는 콘솔 모드로 돌고 있습니다");
    }

    /// <summary>
    /// 블록 명령(길이·CRC-32)을 보내고, <c>READY</c>가 오면 256바이트씩 보낸 뒤 결과 줄을 기다린다.
    /// 곧바로 결과 줄이 오면 그 줄을 돌려준다.
    /// </summary>
    private async Task<string?> SendBlockAsync(
        ConsoleReader console, Action<FirmwareUploadStage, string, double?> report,
        FirmwareUploadStage stage, string command, byte[] data,
        string? okMarker, string? failMarker, string label)
    {
        // Progress restarts at 0 for each block, since the stage changes.
        report(stage, label + " 준비 중(지우는 데 최대 20초)", 0);

        // For a 4096-byte blob this builds "xipload 4096 " followed by the CRC as eight lowercase
        // hex digits and a carriage return. The invariant culture keeps the number formatting
        // fixed.
        string request = string.Create(CultureInfo.InvariantCulture,
            $"{command} {data.Length} {Crc32.Compute(data):x8}\r");
        await console.SendAsync(Encoding.ASCII.GetBytes(request));

        // Both callers pass non-null markers. The FC may answer READY, or it may answer the result
        // marker directly and skip the transfer.
        string? opening = await console.WaitAsync(
            ["READY", okMarker!, failMarker!], _t.Ready);
        if (opening == "READY")
        {
            for (int offset = 0; offset < data.Length; offset += ChunkSize)
            {
                // For 600 bytes, the chunks are 256, 256 and 88, with fractions 256/600 = 0.43,
                // 512/600 = 0.85 and 1.0.
                int chunk = Math.Min(ChunkSize, data.Length - offset);
                await console.SendAsync(data.AsMemory(offset, chunk));
                report(stage, label + " 보내는 중", (double)(offset + chunk) / data.Length);
                // The gap also follows the last chunk, before the result wait.
                await Task.Delay(_t.ChunkGap);
            }

            // The result marker replaces READY as the return value, or the value becomes null on a
            // TransferResult timeout.
            opening = await console.WaitAsync([okMarker!, failMarker!], _t.TransferResult);
        }
        else if (opening == okMarker)
        {
            report(stage, label + ": 이미 같습니다", 1);
        }

        // The caller compares this against the ok marker. A fail marker, or null after a Ready or
        // TransferResult timeout, makes the caller throw.
        return opening;
    }

    private static void Report(
        IProgress<FirmwareUploadProgress>? progress,
        FirmwareUploadStage stage, string message, double? fraction = null)
    {
        progress?.Report(new FirmwareUploadProgress(stage, message, fraction));
    }

    /// <summary>
    /// 읽기 루프 하나(<see cref="PumpAsync"/>)만 포트를 읽어 버퍼에 쌓는다. 대기 쪽은 버퍼에서 기대한 줄을 찾아 그 자리까지 소비한다.
    /// </summary>
    private sealed class ConsoleReader : IAsyncDisposable
    {
        private readonly ILink _link;
        private readonly Task _pump;
        /// <summary>
        /// Written by the read loop and read by senders and waiters on other threads.
        /// </summary>
        private volatile Exception? _linkLost;
        private readonly System.Threading.Lock _gate = new();
        /// <summary>
        /// Raw received bytes, guarded by _gate for both appending and consuming.
        /// </summary>
        private readonly List<byte> _text = [];
        /// <summary>
        /// Released once per read, so the count can pile up. Each extra release only makes a waiter
        /// recheck the buffer once more.
        /// </summary>
        private readonly SemaphoreSlim _arrived = new(0);
        private readonly CancellationTokenSource _stop = new();

        public ConsoleReader(ILink link)
        {
            _link = link;
            // Reading begins at construction, so output that arrives before a WaitAsync call is
            // kept in the buffer.
            _pump = Task.Run(PumpAsync);
        }

        public async ValueTask SendAsync(ReadOnlyMemory<byte> data)
        {
            ThrowIfLinkLost();
            try
            {
                await _link.WriteAsync(data, CancellationToken.None);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
            {
                // Converted to IOException so that UploadAsync's exception filter maps it to an
                // upload failure.
                throw new IOException(ex.Message, ex);
            }
        }

        private void ThrowIfLinkLost()
        {
            if (_linkLost is { } lost)
                throw new IOException(lost.Message, lost);
        }

        public async Task<string?> WaitAsync(
            string[] needles, TimeSpan timeout,
            byte[]? poke = null, TimeSpan pokeEvery = default, CancellationToken cancellationToken = default)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            DateTime nextPoke = DateTime.UtcNow;
            while (true)
            {
                // The buffer is searched before the link-lost check, so a match that was already
                // received is still returned after the link closes.
                if (TryConsume(needles) is { } hit) return hit;
                ThrowIfLinkLost();

                DateTime now = DateTime.UtcNow;
                // A timeout returns null instead of throwing, and each caller decides what that
                // means.
                if (now >= deadline) return null;

                if (poke is not null && now >= nextPoke)
                {
                    await SendAsync(poke);
                    nextPoke = now + pokeEvery;
                }

                TimeSpan wait = deadline - now;
                // Sleeps until the earlier of the deadline and the next poke. With a 10-second
                // timeout and a 1-second poke interval, no sleep lasts longer than 1 second.
                if (poke is not null && nextPoke - now < wait) wait = nextPoke - now;

                // Returns on new data, on a lost-link release, or when the wait runs out, and then
                // the loop checks again. Cancellation throws OperationCanceledException.
                await _arrived.WaitAsync(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, cancellationToken);
            }
        }

        /// <summary>잠시 기다린 뒤 그동안 쌓인 출력을 버린다.</summary>
        public async Task DrainAsync(TimeSpan duration)
        {
            await Task.Delay(duration);
            // Anything that arrived during the delay is discarded too, including any marker in it.
            using (_gate.EnterScope()) _text.Clear();
        }

        private string? TryConsume(string[] needles)
        {
            using var gate = _gate.EnterScope();
            Span<byte> text = CollectionsMarshal.AsSpan(_text);
            int bestAt = -1;
            string? best = null;

            foreach (string needle in needles)
            {
                // The needle found earliest in the buffer wins, regardless of its order in the
                // array. For example, a buffer holding "ERROR" before "OK" yields "ERROR". An
                // exact tie goes to the needle listed first.
                int at = text.IndexOf(Encoding.ASCII.GetBytes(needle));
                if (at < 0) continue;
                if (bestAt < 0 || at < bestAt) { bestAt = at; best = needle; }
            }

            // Everything up to the end of the match is dropped, so the same occurrence can never
            // satisfy a later wait.
            if (best is not null) _text.RemoveRange(0, bestAt + best.Length);
            return best;
        }

        private async Task PumpAsync()
        {
            byte[] buffer = new byte[4096];
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    int got = await _link.ReadAsync(buffer, _stop.Token);
                    // A read of zero bytes is treated as the link closing.
                    if (got <= 0)
                    {
                        MarkLinkLost(new IOException("링크가 닫혔습니다."));
                        break;
                    }
                    lock (_gate)
                        _text.AddRange(buffer.AsSpan(0, got));
                    _arrived.Release();
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or InvalidOperationException or TimeoutException)
            {
                // Cancellation caused by _stop during disposal is not reported as a lost link.
                if (!_stop.IsCancellationRequested) MarkLinkLost(ex);
            }
        }

        private void MarkLinkLost(Exception reason)
        {
            _linkLost = reason;
            // The read loop may finish after DisposeAsync has disposed the semaphore, so that case
            // is ignored.
            try { _arrived.Release(); }
            catch (ObjectDisposedException) { }
        }

        public async ValueTask DisposeAsync()
        {
            await _stop.CancelAsync();
            // Waits at most one second for the read loop, and disposal continues even if the loop
            // has not finished.
            try { await _pump.WaitAsync(TimeSpan.FromSeconds(1)); }
            catch (TimeoutException) { }
            _stop.Dispose();
            _arrived.Dispose();
        }
    }
}
