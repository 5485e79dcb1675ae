/*
 * Runs DesktopSitlHost against a shell script at sitl/fc_sitl under a temporary folder. The script
 * echoes its arguments and SITL_GPS and exits with 3, so one output line and the exit code show
 * what the host passed.
 */
using System.Collections.Concurrent;
using Fenbetix.Abstractions.Sitl;
using Fenbetix.Desktop;

namespace Fenbetix.Tests.Sitl;

public class DesktopSitlHostTests
{
    [Fact]
    public async Task RunPassesArgumentsAndEnvironmentAndReportsExitCode()
    {
        var folder = Directory.CreateTempSubdirectory("fenbetix-sitl-");
        var binary = Path.Combine(folder.FullName, "sitl", "fc_sitl");
        Directory.CreateDirectory(Path.GetDirectoryName(binary)!);
        File.WriteAllText(binary, "#!/bin/sh\necho \"args $* gps=$SITL_GPS\"\nexit 3\n");
        // SetUnixFileMode makes the script executable; it throws on Windows, so this test needs a
        // Unix host.
        File.SetUnixFileMode(binary, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var host = new DesktopSitlHost(null);
        Assert.Equal([DesktopSitlHost.LocalDistro], await host.ListDistrosAsync(CancellationToken.None));

        var lines = new ConcurrentQueue<string>();
        await using var run = await host.StartAsync(
            new SitlRunRequest(DesktopSitlHost.LocalDistro, folder.FullName, 6760, 5, [new("SITL_GPS", "1")]), lines.Enqueue, CancellationToken.None);

        Assert.Equal(3, await run.Completion);
        // The expected line puts 5 before the port 6760 in the argument order and shows the
        // environment entry reached the process.
        Assert.Contains("args 5 6760 gps=1", lines);
        folder.Delete(true);
    }
}
