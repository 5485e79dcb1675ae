// 대역(stand-in): USB로 꽂힌 fpgaFC 비행 제어기(장치)와 그 neorv32 부트로더 — 여기서는 얻을 수 없는 바깥 것이다.
// 가상 단말(pty)을 만들어 PATH에 심볼릭 링크로 걸고, 콘솔(mavlink usb·exit·bootloader·xipload·parammeta)과
// 부트로더 대화를 FirmwareUploader가 기다리는 그대로 답한다. GCS가 포트를 열고 닫아도 살아 있다.
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Fenbetix.Core.Firmware;

namespace FcSitl;

sealed class PtySerial
{
    private const int ORdwr = 2, ONoctty = 0x100, ONonblock = 0x800;
    private const short PollIn = 1, PollHup = 0x10;
    private const int Eio = 5, MaxImage = 4 << 20;
    private const string BootPrompt = "CMD:> ";
    /// <summary>
    /// Only u, s and e are answered here, and other printable keys get "Invalid CMD", whereas the
    /// neorv32 bootloader also has help, restart and load-from-flash commands.
    /// </summary>
    private const string BootHelp = "Available CMDs:\r\n u: Upload\r\n s: Store to flash\r\n e: Execute\r\n";

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, ref byte buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, nuint count, int timeout);

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    private enum Mode { Console, Mavlink, Bootloader, ImageRx, FlashConfirm, BlockRx }

    private readonly int _fd;
    private readonly Vehicle _v;
    private readonly PosixSignalRegistration[] _signals;   // 버려지면 신호 처리가 풀리므로 쥐고 있는다
    private Mode _mode = Mode.Console;
    private bool _open;
    private readonly StringBuilder _line = new();
    private readonly List<byte> _rx = [];
    private MavlinkEngine? _engine;
    private DateTime? _autoboot;
    private DateTime _discardUntil;
    private byte[]? _image;                  // 부트로더가 받은 이미지(헤더 뒤)
    private uint _flashCrc, _runningCrc, _xipFor;
    private (int Length, uint Crc) _xip, _meta, _block;
    private string _blockKind = "";
    private bool _safe;

    public PtySerial(string path, Vehicle vehicle)
    {
        _v = vehicle;
        _fd = posix_openpt(ORdwr | ONoctty | ONonblock);
        if (_fd < 0 || grantpt(_fd) != 0 || unlockpt(_fd) != 0)
            throw new IOException($"posix_openpt failed (errno {Marshal.GetLastPInvokeError()})");
        var termios = new byte[256];
        if (tcgetattr(_fd, termios) == 0)
        {
            cfmakeraw(termios);
            tcsetattr(_fd, 0, termios);   // 리눅스에서 마스터에 건 설정은 슬레이브 쪽 설정이다
        }
        var slave = Marshal.PtrToStringAnsi(ptsname(_fd))!;
        if (new FileInfo(path).LinkTarget is not null)
            File.Delete(path);   // 지난번 실행이 남긴 링크
        File.CreateSymbolicLink(path, slave);
        // 보드를 뽑으면 장치 노드가 사라지듯, 끝날 때(정상 종료·SIGTERM·Ctrl+C) 링크를 지운다.
        void RemoveLink()
        {
            if (new FileInfo(path).LinkTarget == slave)
                File.Delete(path);
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RemoveLink();
        _signals = [PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => RemoveLink()),
            PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => RemoveLink())];
        Console.WriteLine($"serial: {path} -> {slave}");
    }

    public void Run()
    {
        var buffer = new byte[4096];
        while (true)
        {
            var fds = new PollFd { Fd = _fd, Events = PollIn };
            poll(ref fds, 1, 5);
            if ((fds.Revents & PollHup) != 0)
            {
                // 슬레이브를 연 쪽이 없다 — 마스터는 그대로 두고 다시 열리기를 기다린다
                if (_open)
                    Console.WriteLine("serial: closed");
                _open = false;
                Thread.Sleep(50);
                continue;
            }
            if (!_open)
            {
                _open = true;
                Console.WriteLine("serial: opened");
                if (_v.Options.BootloaderBanner)
                    EnterBootloader();
            }
            if ((fds.Revents & PollIn) != 0)
            {
                var count = read(_fd, buffer, buffer.Length);
                if (count > 0)
                    Receive(buffer.AsSpan(0, (int)count));
                else if (count < 0 && Marshal.GetLastPInvokeError() == Eio)
                    _open = false;
            }
            if (_mode == Mode.Mavlink)
                _engine!.Tick();
            if (_autoboot is { } at && DateTime.UtcNow >= at)
                Boot();
        }
    }

    private void Write(string text) => WriteBytes(Encoding.ASCII.GetBytes(text));

    private void WriteBytes(byte[] data)
    {
        // 아무도 읽지 않아 가득 찼거나(EAGAIN) 닫혔으면 나머지는 버린다
        for (nint at = 0, written = 1; _open && written > 0 && at < data.Length; at += written)
            written = write(_fd, ref data[at], data.Length - at);
    }

    private void Receive(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            switch (_mode)
            {
                case Mode.Mavlink:
                    // MAVLink 바이트는 파서에, 그 사이의 글자로 exit 줄을 찾는다
                    _engine!.Push([b]);
                    if (b is (byte)'\r' or (byte)'\n' && _line.ToString().EndsWith("exit", StringComparison.Ordinal))
                        EnterConsole();
                    Collect(b);
                    break;
                case Mode.Console:
                    if (b is (byte)'\r' or (byte)'\n' && _line.ToString().Trim() is { Length: > 0 } line)
                        Command(line);
                    Collect(b);
                    break;
                case Mode.BlockRx:
                    _rx.Add(b);
                    if (_rx.Count == _block.Length)
                        FinishBlock(Crc32.Compute(CollectionsMarshal.AsSpan(_rx)) == _block.Crc);
                    break;
                case Mode.ImageRx:
                    ImageByte(b);
                    break;
                case Mode.FlashConfirm:
                    _mode = Mode.Bootloader;
                    if (b == 'y')
                        _flashCrc = Crc32.Compute(_image);
                    // On y nothing is written anywhere: the stub only keeps a CRC-32 of the
                    // received image for a later Boot and always prints success, where the neorv32
                    // bootloader really erases and programs the SPI flash.
                    Write(b == 'y' ? "y\r\nFlashing... OK\r\n" + BootPrompt : "n\r\n" + BootPrompt);
                    break;
                default:
                    BootKey(b);
                    break;
            }
        }
    }

    /// <summary>줄 모으기 — 줄 끝이나 제어 바이트에서 비운다.</summary>
    private void Collect(byte b)
    {
        if (b is >= 0x20 and < 0x7F && _line.Length < 256)
            _line.Append((char)b);
        else
            _line.Clear();
    }

    private string Prompt => _safe ? "SAFE> " : Vehicle.Prompt;

    private void EnterConsole()
    {
        Console.WriteLine("serial: console");
        (_mode, _engine) = (Mode.Console, null);
        Write("\r\n" + Prompt);
    }

    /// <summary>펌웨어 콘솔의 한 줄.</summary>
    private void Command(string line)
    {
        switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            case ["mavlink", "usb"]:
                Console.WriteLine("serial: mavlink");
                (_mode, _engine) = (Mode.Mavlink, new MavlinkEngine(_v, WriteBytes, EnterBootloader));
                break;
            case ["exit"]:
                EnterConsole();
                break;
            case ["bootloader"] when _v.Armed:
                Write("refused: armed\r\n" + Prompt);
                break;
            case ["bootloader"]:
                EnterBootloader();
                break;
            case [var command and ("xipload" or "parammeta"), var length, var crc]:
                StartBlock(command == "xipload" ? "XIP" : "META", length, crc);
                break;
            default:
                Write(_v.Answer(line) + "\r\n" + Prompt);
                break;
        }
    }

    /// <summary><c>xipload</c>·<c>parammeta &lt;len&gt; &lt;crc32&gt;</c> — 저장된 것과 같으면 곧바로 OK, 아니면 READY 뒤 len바이트를 받아 CRC-32를 맞춘다.</summary>
    private void StartBlock(string kind, string lengthText, string crcText)
    {
        _blockKind = kind;
        if (!int.TryParse(lengthText, out var length) || length is <= 0 or > MaxImage
            || !uint.TryParse(crcText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var crc))
        {
            FinishBlock(false);
            return;
        }
        _block = (length, crc);
        if ((kind == "XIP" ? _xip : _meta) == _block)
        {
            FinishBlock(true);
            return;
        }
        _rx.Clear();
        _mode = Mode.BlockRx;
        Write("READY\r\n");
    }

    private void FinishBlock(bool ok)
    {
        _mode = Mode.Console;
        if (ok && _blockKind == "XIP")
            (_xip, _xipFor, _safe) = (_block, _runningCrc, false);
        else if (ok)
            _meta = _block;
        Console.WriteLine($"serial: {_blockKind} {(ok ? "OK" : "FAIL")}");
        Write($"{_blockKind} {(ok ? "OK" : "FAIL")}\r\n" + Prompt);
    }

    private void EnterBootloader()
    {
        Console.WriteLine("serial: bootloader");
        (_mode, _engine, _autoboot) = (Mode.Bootloader, null, DateTime.UtcNow.AddSeconds(8));
        // The hardware lines are fixed text here, while the neorv32 bootloader prints values it
        // reads from the running hardware.
        Write("\r\n\r\n<< NEORV32 Bootloader >>\r\n\r\nBLDV: Jan  1 2026\r\nHWV:  0x01100000\r\nCLK:  0x05F5E100\r\n"
            + "MISA: 0x40901107\r\nSOC:  0x000F800D\r\n\r\nAutoboot in 8s. Press any key to abort.\r\n");
    }

    /// <summary>부트로더 프롬프트의 한 글자 명령(neorv32 UART 부트로더처럼 메아리친다). 첫 글자는 자동 부팅을 멈춘다.</summary>
    private void BootKey(byte key)
    {
        if (DateTime.UtcNow < _discardUntil)
            return;
        if (_autoboot is not null)
        {
            _autoboot = null;
            Write("Aborted.\r\n\r\n" + BootHelp + BootPrompt);
            return;
        }
        switch ((char)key)
        {
            case 'u':
                _mode = Mode.ImageRx;
                _rx.Clear();
                Write("u\r\nAwaiting neorv32_exe.bin... ");
                break;
            case 's' when _image is not null:
                _mode = Mode.FlashConfirm;
                Write($"s\r\nWrite 0x{_image.Length:X8} bytes to SPI flash @0x00400000 (y/n)? ");
                break;
            case 'e':
                Write("e\r\nBooting from 0x00000000...\r\n\r\n");
                // No uploaded code runs: Boot only resets the vehicle model and prints a fixed
                // firmware banner, while the neorv32 bootloader jumps into the executable it
                // holds.
                Boot();
                break;
            case >= '!' and <= '~':
                Write($"{(char)key}\r\nInvalid CMD\r\n" + BootPrompt);
                break;
        }
    }

    /// <summary>이미지 받기 — 16바이트 머리(서명 0x214F454E, 0, 길이, ~합)를 보고 길이만큼 받아 합을 맞춘다.</summary>
    private void ImageByte(byte b)
    {
        if (_rx.Count == 0 && b is (byte)' ' or (byte)'u')
            return;   // "Awaiting"을 보기 전에 보낸 " u" 찌르기가 늦게 왔다
        _rx.Add(b);
        var image = CollectionsMarshal.AsSpan(_rx);
        var length = _rx.Count >= FirmwareImage.HeaderLength ? BinaryPrimitives.ReadUInt32LittleEndian(image[8..]) : 0;
        if (_rx.Count == FirmwareImage.HeaderLength && BinaryPrimitives.ReadUInt32LittleEndian(image) != FirmwareImage.Signature)
            ImageDone("ERROR: wrong signature");
        else if (_rx.Count == FirmwareImage.HeaderLength && (length is 0 or > MaxImage || length % 4 != 0))
            ImageDone("ERROR: wrong size");
        else if (length > 0 && _rx.Count == FirmwareImage.HeaderLength + length)
        {
            var sum = 0u;
            for (var i = FirmwareImage.HeaderLength; i < _rx.Count; i += 4)
                sum += BinaryPrimitives.ReadUInt32LittleEndian(image[i..]);
            if (~sum != BinaryPrimitives.ReadUInt32LittleEndian(image[12..]))
                ImageDone("ERROR: checksum");
            else
            {
                _image = image[FirmwareImage.HeaderLength..].ToArray();
                ImageDone("OK");
            }
        }
    }

    private void ImageDone(string answer)
    {
        Console.WriteLine($"serial: image {_rx.Count - FirmwareImage.HeaderLength} bytes: {answer}");
        _mode = Mode.Bootloader;
        if (answer != "OK")
            _discardUntil = DateTime.UtcNow.AddMilliseconds(500);   // 남은 이미지 바이트를 명령으로 읽지 않게
        Write(answer + "\r\n" + BootPrompt);
    }

    /// <summary>새 펌웨어 시작 — 블롭이 이 이미지 것이 아니면 SAFE 모드로 뜬다.</summary>
    private void Boot()
    {
        _runningCrc = _image is null ? _flashCrc : Crc32.Compute(_image);
        (_autoboot, _safe, _mode) = (null, _runningCrc != _xipFor, Mode.Console);
        _v.Reboot(TimeSpan.Zero);
        Write("fpgaFC firmware\r\nCPU Frequency: 100000000 Hz\r\n"
            + (_safe ? "XIP blob does not match this image - SAFE MODE\r\n" : "") + Prompt);
    }
}
