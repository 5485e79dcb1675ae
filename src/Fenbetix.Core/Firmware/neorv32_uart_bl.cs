using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using Fenbetix.Abstractions.Link;

namespace Fenbetix.Core.Firmware;

/// <summary>Watches a serial byte stream for the bootloader's console text.</summary>
public sealed class BootloaderDetector
{
	/// <summary>The banner the bootloader prints when it starts.</summary>
	public static ReadOnlyMemory<byte> BannerText { get; } = Encoding.ASCII.GetBytes(
		"NEORV32 Bootloader");

	/// <summary>The prompt after the auto-boot was cancelled — the bootloader has waited for the
	/// command rather than booted, so an image command is accepted.</summary>
	public static ReadOnlyMemory<byte> PromptText { get; } = Encoding.ASCII.GetBytes("CMD:>");

	/// <summary>The prompt after an image command — the bootloader is at the port, ready for the
	/// image bytes.</summary>
	public static ReadOnlyMemory<byte> AwaitingText { get; } = Encoding.ASCII.GetBytes(
		"Awaiting neorv32_exe.bin");

	/// <summary>
	/// One partial-match count per needle: slot 0 is the banner, 1 the prompt, 2 the awaiting text.
	/// </summary>
	private readonly int[] _matched = new int[3];
	/// <summary>
	/// The last phrase completed sets the state, so a banner seen after "Awaiting" moves it back to
	/// Banner.
	/// </summary>
	private volatile int _state;
	private volatile bool _stopped;

	/// <summary>What the stream showed so far.</summary>
	public BootloaderState State => (BootloaderState)_state;

	public bool IsDetected => _state != (int)BootloaderState.None;

	/// <summary>A decision the caller has made — the image is on its way, or it gave up — settles
	/// the question for good: nothing pushed after it is looked at.</summary>
	public void Stop() => _stopped = true;

	public bool IsStopped => _stopped;

	/// <summary>Feeds the bytes a read returned. Each needle is fed through a state machine of its
	/// own rather than searching the buffer, so a phrase split across two reads is found all the
	/// same. The stream is read from a single task; the state is published through a volatile so
	/// the thread waiting on it sees it.</summary>
	public void Push(ReadOnlySpan<byte> data)
	{
		if (_stopped)
			return;

		var banner = BannerText.Span;
		var prompt = PromptText.Span;
		var awaiting = AwaitingText.Span;
		foreach (var b in data)
		{
			if (Step(0, banner, b))
				_state = (int)BootloaderState.Banner;
			if (Step(1, prompt, b))
				_state = (int)BootloaderState.Prompt;
			if (Step(2, awaiting, b))
				_state = (int)BootloaderState.AwaitingImage;
		}
	}

	private bool Step(int slot, ReadOnlySpan<byte> needle, byte b)
	{
		var matched = _matched[slot];
		if (needle[matched] == b)
		{
			matched++;
		}
		else
		{
			// KMP-free restart: a byte that fails midway is retested against the needle's first
			// character, which is all this text can overlap with itself.
			matched = needle[0] == b ? 1 : 0;
		}

		if (matched == needle.Length)
		{
			// The count resets after a full match, so a repeated phrase fires again.
			_matched[slot] = 0;
			return true;
		}

		_matched[slot] = matched;
		return false;
	}

	/// <summary>Where a bootloader found in <paramref name="state"/> continues: at its prompt,
	/// waiting for the image, or — when none was seen — in the application.</summary>
	public static FirmwareUploadStart StartFor(BootloaderState state) => state switch
	{
		BootloaderState.Prompt or BootloaderState.Banner => FirmwareUploadStart.BootloaderPrompt,
		BootloaderState.AwaitingImage => FirmwareUploadStart.BootloaderAwaitingImage,
		_ => FirmwareUploadStart.Application,
	};
}

/// <summary>Watches a stream for the bootloader's console text while passing the bytes through
/// unchanged.</summary>
public sealed class BootloaderSniffingLink : ILink, IAsyncDisposable
{
	public BootloaderSniffingLink(ILink inner, BootloaderDetector detector)
	{
		Inner = inner;
		Detector = detector;
	}

	public ILink Inner { get; }
	public BootloaderDetector Detector { get; }

	public string Description => Inner.Description;
	public bool IsOpen => Inner.IsOpen;

	[AsyncMethodBuilder(typeof(PoolingAsyncValueTaskMethodBuilder<>))]
	public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
	{
		var read = await Inner.ReadAsync(buffer, cancellationToken);
		// Push checks Stop as well. Checking here skips the call for reads after a decision.
		if (read > 0 && !Detector.IsStopped)
			Detector.Push(buffer.Span[..read]);
		return read;
	}

	public ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken) =>
		Inner.WriteAsync(data, cancellationToken);

	public ValueTask DisposeAsync() => Inner.DisposeAsync();
}

/// <summary>The bootloader image container: a 16-byte header — signature, a zero word, the image
/// length padded to whole words, and the complement of the sum of its words — followed by the
/// image.</summary>
public static class FirmwareImage
{
	public const uint Signature = 0x214F_454E; // "NEO!" on the little-endian device
	public const int HeaderLength = 16;

	public static byte[] Package(ReadOnlySpan<byte> image)
	{
		// Rounds up to whole words. Example: a 10-byte image pads to 12, making a 28-byte blob
		// whose two pad bytes stay zero.
		var padded = (image.Length + 3) & ~3;
		var blob = new byte[HeaderLength + padded];
		image.CopyTo(blob.AsSpan(HeaderLength));

		var sum = 0u;
		var words = blob.AsSpan(HeaderLength, padded);
		// The sum wraps modulo 2^32. The stored complement plus the word sum always equals
		// 0xFFFFFFFF.
		for (var i = 0; i < padded; i += 4)
			sum += BinaryPrimitives.ReadUInt32LittleEndian(words[i..]);

		BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(0), Signature);
		BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(4), 0);
		BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(8), (uint)padded);
		BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(12), ~sum);
		return blob;
	}
}

/// <summary>The standard reflected CRC-32 over a run of bytes.</summary>
public static class Crc32
{
	private static readonly uint[] Table = BuildTable();

	public static uint Compute(ReadOnlySpan<byte> data)
	{
		// The register starts at all ones and is complemented at the end. The table holds the
		// reflected form of the standard polynomial.
		var crc = 0xFFFF_FFFFu;
		foreach (var b in data)
			crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
		return ~crc;
	}

	private static uint[] BuildTable()
	{
		var table = new uint[256];
		for (uint n = 0; n < 256; n++)
		{
			var c = n;
			for (var k = 0; k < 8; k++)
				c = (c & 1) != 0 ? 0xEDB8_8320u ^ (c >> 1) : c >> 1;
			table[n] = c;
		}
		return table;
	}
}
