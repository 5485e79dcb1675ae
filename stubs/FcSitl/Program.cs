// 대역(stand-in): 펌웨어의 SITL 프로그램 fc_sitl과 USB로 꽂힌 fpgaFC 비행 제어기 — 여기서는 얻을 수 없는 바깥 코드다.
// GCS 코드가 그대로 돌 수 있게 fc_sitl처럼 `FcSitl <durationSeconds, 0 = 끝없이> <basePort>`로 시작하고 SITL_* 환경 변수를 읽는다.
// 이 파일: 명령줄, base+0 MAVLink(TCP, --udp면 UDP), base+2 텍스트 콘솔, base+3 UBX NAV-PVT, base+4 SBUS.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Fenbetix.Core.Sitl;

namespace FcSitl;

/// <summary>명령줄 선택 사항과 SITL_* 환경 변수.</summary>
sealed class Options
{
    public int Duration;
    public int BasePort = SitlInputRules.DefaultBasePort;
    public int GcsUdpPort = 14550;
    public string? SerialPath;
    public bool Udp, BootloaderBanner, Persist, RefuseSave, NoFtp;
    public bool Gps = Flag("SITL_GPS"), BuiltinRc = Flag("SITL_BUILTIN_RC"), BindAny = Flag("SITL_BIND_ANY");

    private static bool Flag(string name) => Environment.GetEnvironmentVariable(name) is { } value && value != "0";

    public static Options Parse(string[] args)
    {
        var options = new Options();
        var positional = new List<int>();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--udp": options.Udp = true; break;
                case "--gcs-port": options.GcsUdpPort = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--serial": options.SerialPath = args[++i]; break;
                case "--bootloader-banner": options.BootloaderBanner = true; break;
                case "--persist": options.Persist = true; break;
                case "--refuse-save": options.RefuseSave = true; break;
                case "--no-ftp": options.NoFtp = true; break;
                default: positional.Add(int.Parse(args[i], CultureInfo.InvariantCulture)); break;
            }
        }
        if (positional.Count > 0) options.Duration = positional[0];
        if (positional.Count > 1) options.BasePort = positional[1];
        return options;
    }
}

static class Program
{
    private static async Task<int> Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Options options;
        try
        {
            options = Options.Parse(args);
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException)
        {
            Console.Error.WriteLine("usage: FcSitl <durationSeconds, 0 = forever> <basePort> [--udp [--gcs-port N]] "
                + "[--serial PATH [--bootloader-banner]] [--persist] [--refuse-save] [--no-ftp]");
            return 2;
        }

        var vehicle = new Vehicle(options);
        Console.WriteLine($"fc_sitl stand-in: {vehicle.Parameters.Count} parameters, protocol revision {vehicle.ProtocolRevision}"
            + $"{(options.Gps ? ", SITL_GPS" : "")}{(options.BuiltinRc ? ", SITL_BUILTIN_RC" : "")}");
        _ = Task.Run(async () =>
        {
            while (true)
            {
                vehicle.Step(0.02);
                await Task.Delay(20);
            }
        });

        if (options.SerialPath is { } path)
        {
            PtySerial serial;
            try
            {
                serial = new PtySerial(path, vehicle);
            }
            catch (IOException e)
            {
                Console.WriteLine($"cannot open pseudo-terminal at {path}: {e.Message}");
                return 1;
            }
            new Thread(serial.Run) { IsBackground = true }.Start();
        }
        else if (!Listen(options, vehicle))
        {
            return 1;
        }

        await Task.Delay(options.Duration > 0 ? TimeSpan.FromSeconds(options.Duration) : Timeout.InfiniteTimeSpan);
        Console.WriteLine("duration over, exiting");
        return 0;
    }

    /// <summary>base+0·2·3·4를 연다. 하나라도 못 열면 <c>cannot listen on port N</c>을 찍고 false.</summary>
    private static bool Listen(Options options, Vehicle vehicle)
    {
        var address = options.BindAny ? IPAddress.Any : IPAddress.Loopback;
        var ports = new List<(int Offset, string What, Func<TcpClient, Task> Serve)>
        {
            (SitlInputRules.ConsoleOffset, "console", client => ServeConsoleAsync(client, vehicle)),
            (3, "gps", client => ServeFramesAsync(client, UbxNavPvt.FrameLength, vehicle.TryGps)),
            (4, "rc", client => ServeFramesAsync(client, SbusFrame.Length, vehicle.TryRc)),
        };
        if (!options.Udp)
            ports.Insert(0, (SitlInputRules.MavlinkOffset, "mavlink", client => ServeMavlinkAsync(client, vehicle)));

        var port = options.BasePort;
        try
        {
            if (options.Udp)
            {
                var udp = new UdpClient(new IPEndPoint(address, port));
                _ = ServeUdpAsync(udp, vehicle, new IPEndPoint(IPAddress.Loopback, options.GcsUdpPort));
                Console.WriteLine($"mavlink: udp {address}:{port} -> 127.0.0.1:{options.GcsUdpPort}");
            }
            foreach (var (offset, what, serve) in ports)
            {
                port = options.BasePort + offset;
                var listener = new TcpListener(address, port);
                listener.Start();
                _ = AcceptAsync(listener, what, serve);
                Console.WriteLine($"{what}: tcp {address}:{port}");
            }
            return true;
        }
        catch (SocketException)
        {
            Console.WriteLine($"cannot listen on port {port}");
            return false;
        }
    }

    private static bool IsLinkError(Exception e) =>
        e is IOException or SocketException or ObjectDisposedException or OperationCanceledException;

    private static async Task AcceptAsync(TcpListener listener, string what, Func<TcpClient, Task> serve)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            var peer = client.Client.RemoteEndPoint;
            Console.WriteLine($"{what}: {peer} connected");
            _ = Task.Run(async () =>
            {
                try
                {
                    using (client)
                        await serve(client);
                }
                catch (Exception e) when (IsLinkError(e))
                {
                }
                Console.WriteLine($"{what}: {peer} disconnected");
            });
        }
    }

    private static Task ServeMavlinkAsync(TcpClient client, Vehicle vehicle)
    {
        client.NoDelay = true;
        var stream = client.GetStream();
        var engine = new MavlinkEngine(vehicle, frame => stream.Write(frame));
        return RunEngineAsync(engine, (buffer, token) => stream.ReadAsync(buffer, token));
    }

    private static Task ServeUdpAsync(UdpClient udp, Vehicle vehicle, IPEndPoint gcs)
    {
        // 처음에는 GCS 포트로 보내고, 무엇이든 받으면 그 보낸 곳에 답한다
        var remote = gcs;
        var engine = new MavlinkEngine(vehicle, frame =>
        {
            try { udp.Send(frame, frame.Length, remote); }
            catch (SocketException) { }
        });
        return RunEngineAsync(engine, async (buffer, token) =>
        {
            while (true)
            {
                try
                {
                    var received = await udp.ReceiveAsync(token);
                    remote = received.RemoteEndPoint;
                    received.Buffer.CopyTo(buffer);
                    return received.Buffer.Length;
                }
                catch (SocketException)
                {
                }
            }
        });
    }

    /// <summary>엔진 하나를 돌린다 — 5 ms마다 Tick, 받은 바이트는 Push. 읽기가 0이나 예외로 끝나면 멈춘다.</summary>
    private static async Task RunEngineAsync(MavlinkEngine engine, Func<Memory<byte>, CancellationToken, ValueTask<int>> read)
    {
        using var stop = new CancellationTokenSource();
        var ticker = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    engine.Tick();
                    await Task.Delay(5, stop.Token);
                }
            }
            catch (Exception e) when (IsLinkError(e))
            {
                stop.Cancel();
            }
        });
        var buffer = new byte[4096];
        try
        {
            int count;
            while ((count = await read(buffer, stop.Token)) > 0)
                engine.Push(buffer.AsSpan(0, count));
        }
        catch (Exception e) when (IsLinkError(e))
        {
        }
        stop.Cancel();
        await ticker;
    }

    private static async Task ServeConsoleAsync(TcpClient client, Vehicle vehicle)
    {
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        await using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true };
        await writer.WriteAsync("fpgaFC SITL console - type help\r\n" + Vehicle.Prompt);
        while (await reader.ReadLineAsync() is { } line)
        {
            var answer = vehicle.Answer(line);
            await writer.WriteAsync((answer.Length > 0 ? answer + "\r\n" : "") + Vehicle.Prompt);
        }
    }

    /// <summary>길이가 정해진 프레임(SBUS·UBX NAV-PVT)의 흐름 — <paramref name="accept"/>가 받아들이면 프레임만큼, 아니면 한 바이트 넘긴다.</summary>
    private static async Task ServeFramesAsync(TcpClient client, int length, Func<ReadOnlySpan<byte>, bool> accept)
    {
        var stream = client.GetStream();
        var buffer = new byte[length * 8];
        int count = 0, read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(count))) > 0)
        {
            count += read;
            var used = 0;
            while (used + length <= count)
                used += accept(buffer.AsSpan(used, length)) ? length : 1;
            Array.Copy(buffer, used, buffer, 0, count - used);
            count -= used;
        }
    }
}
