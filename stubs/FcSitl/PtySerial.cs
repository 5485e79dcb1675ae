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
    private const string BootHelp = "Available CMDs:\r\n h: Help\r\n r: Restart\r\n u: Upload\r\n s: Store to flash\r\n l: Load from flash\r\n e: Execute\r\n";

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
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (new FileInfo(path).LinkTarget == slave)
                File.Delete(path);
        };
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
                Opened();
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

    private void Opened()
    {
        _open = true;
        Console.WriteLine("serial: opened");
        if (_v.Options.BootloaderBanner)
            EnterBootloader();
    }

    private void Write(string text) => WriteBytes(Encoding.ASCII.GetBytes(text));

    private void WriteBytes(byte[] data)
    {
        for (var at = 0; _open && at < data.Length;)
        {
            var written = write(_fd, ref data[at], data.Length - at);
            if (written <= 0)
                return;   // 아무도 읽지 않아 가득 찼다(EAGAIN)거나 닫혔다 — 버린다
            at += (int)written;
        }
    }

    private void Receive(ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            switch (_mode)
            {
                case Mode.Mavlink:
                    // MAVLink 바이트는 파서에, 그 사이의 글자는 exit 줄 찾기에
                    _engine!.Push([b]);
                    if (b is (byte)'\r' or (byte)'\n')
                    {
                        if (_line.ToString().EndsWith("exit", StringComparison.Ordinal))
                        {
                            Console.WriteLine("serial: mavlink -> console");
                            _mode = Mode.Console;
                            _engine = null;
                            Write("\r\n" + Prompt);
                        }
                        _line.Clear();
                    }
                    else if (b is >= 0x20 and < 0x7F)
                        _line.Append((char)b).Remove(0, Math.Max(0, _line.Length - 16));
                    else
                        _line.Clear();
                    break;
                case Mode.Console:
                    if (b is (byte)'\r' or (byte)'\n')
                    {
                        var line = _line.ToString().Trim();
                        _line.Clear();
                        if (line.Length > 0)
                            Command(line);
                    }
                    else if (b is >= 0x20 and < 0x7F && _line.Length < 256)
                        _line.Append((char)b);
                    break;
                case Mode.BlockRx:
                    _rx.Add(b);
                    if (_rx.Count == _block.Length)
                        FinishBlock(Crc32.Compute(CollectionsMarshal.AsSpan(_rx)) == _block.Crc);
                    break;
                case Mode.Bootloader:
                    BootKey(b);
                    break;
                case Mode.ImageRx:
                    ImageByte(b);
                    break;
                case Mode.FlashConfirm:
                    _mode = Mode.Bootloader;
                    if (b == 'y')
                    {
                        _flashCrc = Crc32.Compute(_image);
                        Write("y\r\nFlashing... OK\r\n" + BootPrompt);
                    }
                    else
                        Write("n\r\n" + BootPrompt);
                    break;
            }
        }
    }

    private string Prompt => _safe ? "SAFE> " : Vehicle.Prompt;

    /// <summary>펌웨어 콘솔의 한 줄.</summary>
    private void Command(string line)
    {
        switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            case ["mavlink", "usb"]:
                Console.WriteLine("serial: console -> mavlink");
                _mode = Mode.Mavlink;
                _engine = new MavlinkEngine(_v, WriteBytes, EnterBootloader);
                break;
            case ["exit"]:
                Write(Prompt);
                break;
            case ["bootloader"]:
                if (_v.Armed)
                    Write("refused: armed\r\n" + Prompt);
                else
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
        if (!int.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out var length) || length is <= 0 or > MaxImage
            || !uint.TryParse(crcText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var crc))
        {
            Write($"{kind} FAIL\r\n" + Prompt);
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
        {
            _xip = _block;
            _xipFor = _runningCrc;
            _safe = false;
        }
        else if (ok)
            _meta = _block;
        Console.WriteLine($"serial: {_blockKind} {(ok ? "OK" : "FAIL")}");
        Write($"{_blockKind} {(ok ? "OK" : "FAIL")}\r\n" + Prompt);
    }

    private void EnterBootloader()
    {
        Console.WriteLine("serial: bootloader");
        _engine = null;
        _mode = Mode.Bootloader;
        _autoboot = DateTime.UtcNow + TimeSpan.FromSeconds(8);
        Write("\r\n\r\n<< NEORV32 Bootloader >>\r\n\r\nBLDV: Jan  1 2026\r\nHWV:  0x01100000\r\nCLK:  0x05F5E100\r\n"
            + "MISA: 0x40901107\r\nXISA: 0xC0000783\r\nSOC:  0x000F800D\r\n\r\nAutoboot in 8s. Press any key to abort.\r\n");
    }

    /// <summary>부트로더 프롬프트의 한 글자 명령(neorv32 UART 부트로더처럼 메아리친다).</summary>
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
                _rx.Clear();
                _mode = Mode.ImageRx;
                Write("u\r\nAwaiting neorv32_exe.bin... ");
                break;
            case 's' when _image is not null:
                _mode = Mode.FlashConfirm;
                Write($"s\r\nWrite 0x{_image.Length:X8} bytes to SPI flash @0x00400000 (y/n)? ");
                break;
            case 's':
                Write("s\r\nNo executable available.\r\n" + BootPrompt);
                break;
            case 'l':
                Write("l\r\nLoading from SPI flash @0x00400000...\r\n" + BootPrompt);
                break;
            case 'e':
                Write("e\r\nBooting from 0x00000000...\r\n\r\n");
                Boot();
                break;
            case 'r':
                EnterBootloader();
                break;
            case 'h':
                Write("h\r\n" + BootHelp + BootPrompt);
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
        if (_rx.Count < FirmwareImage.HeaderLength)
            return;
        var header = CollectionsMarshal.AsSpan(_rx);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header[8..]);
        if (_rx.Count == FirmwareImage.HeaderLength)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(header) != FirmwareImage.Signature)
                ImageFailed("ERROR: wrong signature");
            else if (length is 0 or > MaxImage || length % 4 != 0)
                ImageFailed("ERROR: wrong size");
            return;
        }
        if (_rx.Count < FirmwareImage.HeaderLength + length)
            return;
        var sum = 0u;
        for (var i = FirmwareImage.HeaderLength; i < _rx.Count; i += 4)
            sum += BinaryPrimitives.ReadUInt32LittleEndian(header[i..]);
        if (~sum != BinaryPrimitives.ReadUInt32LittleEndian(header[12..]))
        {
            ImageFailed("ERROR: checksum");
            return;
        }
        _image = header[FirmwareImage.HeaderLength..].ToArray();
        _mode = Mode.Bootloader;
        Console.WriteLine($"serial: image {_image.Length} bytes received");
        Write("OK\r\n" + BootPrompt);
    }

    private void ImageFailed(string message)
    {
        Console.WriteLine("serial: image " + message);
        _mode = Mode.Bootloader;
        _discardUntil = DateTime.UtcNow + TimeSpan.FromMilliseconds(500);   // 남은 이미지 바이트를 명령으로 읽지 않게
        Write(message + "\r\n" + BootPrompt);
    }

    /// <summary>새 펌웨어 시작 — 블롭이 이 이미지 것이 아니면 SAFE 모드로 뜬다.</summary>
    private void Boot()
    {
        _autoboot = null;
        _runningCrc = _image is null ? _flashCrc : Crc32.Compute(_image);
        _safe = _runningCrc != _xipFor;
        _mode = Mode.Console;
        _v.Reboot(TimeSpan.Zero);
        Write("fpgaFC firmware\r\nCPU Frequency: 100000000 Hz\r\n"
            + (_safe ? "XIP blob does not match this image - SAFE MODE\r\n" : "") + Prompt);
    }
}
