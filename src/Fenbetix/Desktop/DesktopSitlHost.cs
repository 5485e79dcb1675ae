/*
 * Runs SITL steps as child processes on this machine. Script steps go through /bin/sh -c with text
 * from SitlScripts, while the bundled binary starts directly with duration and base port
 * arguments. Every child is started by Start, which forwards output lines to the caller's
 * callback. One-shot steps await ExitCodeAsync, and long runs are wrapped in Run, whose Completion
 * yields the exit code. Import streams a git archive of the clone's firmware folder into the
 * extract script's standard input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenbetix.Abstractions.Sitl;
using Fenbetix.Core.Sitl;

namespace Fenbetix.Desktop;

/// <summary>
/// 데스크톱 SITL 호스트. SitlScripts의 셸 스크립트를 /bin/sh로 돌리므로 이 컴퓨터가 하나뿐인 "배포판"이다.
/// 설치본 SITL은 환경 변수 <c>FENBETIX_SITL_BINARY</c>가 가리키는 fc_sitl이다.
/// 출력은 줄마다 콜백에 넘기고, 실행의 <see cref="ISitlRun.Completion"/>은 종료 코드다.
/// </summary>
public sealed class DesktopSitlHost : ISitlHost
{
    public const string BundledBinaryVariable = "FENBETIX_SITL_BINARY";

    /// <summary>이 컴퓨터를 가리키는 배포판 이름.</summary>
    public const string LocalDistro = "local";

    private const string Shell = "/bin/sh";

    /// <summary>정지를 요청한 뒤 강제로 끝내기까지 기다리는 시간.</summary>
    private static readonly TimeSpan KillDelay = TimeSpan.FromSeconds(2);

    private readonly string? _bundledPath;

    public DesktopSitlHost(string? bundledPath)
    {
        // The path is kept only if it exists when the host is built; otherwise BundledBuild is
        // null and StartBundledAsync throws.
        _bundledPath = !string.IsNullOrWhiteSpace(bundledPath) && File.Exists(bundledPath) ? bundledPath : null;
    }

    public bool IsAvailable => IsWslAvailable || _bundledPath is not null;

    /// <summary>
    /// True wherever /bin/sh exists outside Windows; that shell runs every script step.
    /// </summary>
    public bool IsWslAvailable => !OperatingSystem.IsWindows() && File.Exists(Shell);

    public string? BundledBuild => _bundledPath;

    public Task<ISitlRun> StartBundledAsync(SitlBundledRunRequest request, Action<string>? output, CancellationToken cancellationToken)
    {
        // With no bundled binary, the InvalidOperationException is thrown by the call itself
        // rather than through the returned task.
        var info = new ProcessStartInfo(_bundledPath ?? throw new InvalidOperationException("설치본 SITL이 없습니다."));
        // Duration comes first, then base port, both in invariant culture; request environment
        // entries override inherited ones.
        info.ArgumentList.Add(request.DurationSeconds.ToString(CultureInfo.InvariantCulture));
        info.ArgumentList.Add(request.BasePort.ToString(CultureInfo.InvariantCulture));
        foreach (var (name, value) in request.Environment ?? [])
        {
            info.Environment[name] = value;
        }
        return Task.FromResult<ISitlRun>(new Run(Start(info, output)));
    }

    public Task<IReadOnlyList<string>> ListDistrosAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<string>>(IsWslAvailable ? [LocalDistro] : []);

    /// <summary>클론의 firmware 폴더를 <c>git archive</c>로 묶어 Extract 스크립트의 표준 입력에 흘린다.</summary>
    public async Task<SitlStepResult> ImportAsync(SitlImportRequest request, Action<string>? output, CancellationToken cancellationToken)
    {
        // The extract script starts first, with stdin redirected, so it is ready to receive the
        // tar stream.
        var extractInfo = ShellInfo(SitlScripts.Extract(request.WslFolder));
        extractInfo.RedirectStandardInput = true;
        using var extract = Start(extractInfo, output);

        var gitInfo = new ProcessStartInfo("git");
        // A blank GitRef falls back to HEAD; only the firmware path goes into the archive.
        foreach (var argument in new[] { "-C", request.WindowsClonePath, "archive", "--format=tar", string.IsNullOrWhiteSpace(request.GitRef) ? "HEAD" : request.GitRef, "firmware" })
        {
            gitInfo.ArgumentList.Add(argument);
        }
        // pipeOutput leaves git's stdout unread by line so its raw bytes can be copied below;
        // stderr still reaches the callback.
        using var archive = Start(gitInfo, output, pipeOutput: true);

        await archive.StandardOutput.BaseStream.CopyToAsync(extract.StandardInput.BaseStream, cancellationToken);
        // Closing stdin signals the end of the tar stream to the extract script.
        extract.StandardInput.Close();
        // git is awaited first; a nonzero git code is reported with a hint, and otherwise the
        // extract script's code is the result.
        var archiveCode = await ExitCodeAsync(archive, cancellationToken);
        var extractCode = await ExitCodeAsync(extract, cancellationToken);
        return archiveCode != 0
            ? new SitlStepResult(archiveCode, $"git archive 실패(종료 코드 {archiveCode}). 클론 경로와 ref를 확인하세요.")
            : new SitlStepResult(extractCode, null);
    }

    public async Task<SitlStepResult> BuildAsync(SitlBuildRequest request, Action<string>? output, CancellationToken cancellationToken)
    {
        using var process = Start(ShellInfo(SitlScripts.Build(request)), output);
        return new SitlStepResult(await ExitCodeAsync(process, cancellationToken), null);
    }

    public Task<ISitlRun> StartAsync(SitlRunRequest request, Action<string>? output, CancellationToken cancellationToken) =>
        Task.FromResult<ISitlRun>(new Run(Start(ShellInfo(SitlScripts.Run(request)), output)));

    private static ProcessStartInfo ShellInfo(string script)
    {
        var info = new ProcessStartInfo(Shell);
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add(script);
        return info;
    }

    /// <summary>자식을 띄우고 표준 오류(<paramref name="pipeOutput"/>가 아니면 표준 출력도)를 줄마다 넘긴다.</summary>
    private static Process Start(ProcessStartInfo info, Action<string>? output, bool pipeOutput = false)
    {
        // UseShellExecute must be false for redirection; both streams are decoded as UTF-8 and
        // share one callback, and a null Data (end of stream) is not forwarded.
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        info.StandardErrorEncoding = Encoding.UTF8;
        var process = new Process { StartInfo = info };
        DataReceivedEventHandler forward = (_, e) =>
        {
            if (e.Data is not null)
            {
                output?.Invoke(e.Data);
            }
        };
        process.OutputDataReceived += forward;
        process.ErrorDataReceived += forward;
        process.Start();
        process.BeginErrorReadLine();
        // A Process cannot mix async line reading with direct reads of StandardOutput, so piped
        // stdout is left to the caller.
        if (!pipeOutput)
        {
            process.BeginOutputReadLine();
        }
        return process;
    }

    /// <summary>끝나기를 기다린다 — 취소되면 자식을 끝낸다.</summary>
    private static async Task<int> ExitCodeAsync(Process process, CancellationToken cancellationToken)
    {
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the child and its descendants are killed, and the cancellation is
            // rethrown without reading an exit code.
            process.Kill(entireProcessTree: true);
            throw;
        }
        return process.ExitCode;
    }

    /// <summary>실행 중인 fc_sitl — 정지는 Stop 스크립트(TERM)로 하고, 2초 안에 끝나지 않으면 강제로 끝낸다.</summary>
    private sealed class Run : ISitlRun
    {
        private readonly Process _process;

        public Run(Process process)
        {
            _process = process;
            // Completion starts at construction, so the exit is observed even before anyone awaits
            // it.
            Completion = WaitAsync();
        }

        public Task<int> Completion { get; }

        private async Task<int> WaitAsync()
        {
            await _process.WaitForExitAsync();
            return _process.ExitCode;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (Completion.IsCompleted)
            {
                return;
            }
            // Without /bin/sh there is no Stop script, so the wait below ends in a kill unless the
            // process exits on its own.
            if (File.Exists(Shell))
            {
                using var stop = Start(ShellInfo(SitlScripts.Stop(_process.Id)), null);
                await stop.WaitForExitAsync(cancellationToken);
            }
            try
            {
                // Cancelling this token throws and leaves the process running; only the 2-second
                // timeout leads to a kill.
                await Completion.WaitAsync(KillDelay, cancellationToken);
            }
            catch (TimeoutException)
            {
                _process.Kill(entireProcessTree: true);
                await Completion;
            }
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync(CancellationToken.None);
            _process.Dispose();
        }
    }
}
