using System.Text;
using System.Buffers.Binary;

namespace Fenbetix.Core.FpgaFc;

/// <summary>
/// `param.pck` 번역기 — 머리 6바이트(magic 0x671B — 0x671C는 기본값이 들어 있음 —, num_params, total_params) 뒤에 항목이 잇닿는다.
/// 한 항목은 종류 바이트(아래 4비트 종류, 위 4비트의 bit 0은 기본값이 따로 적혔음), 이름 바이트(위 4비트 = 적힌 이름 길이 − 1, 아래 4비트 =
/// 앞 이름에서 빌린 앞부분 길이), 빌리지 않은 이름, 값, 따로 적힌 기본값으로 이루어진다. 항목은 256바이트 곳간(page)을 걸치지 않으며,
/// 들어가지 않는 나머지는 0으로 채운다.
/// </summary>
public static class ParamPack
{
    public const ushort Magic = 0x671B;
    public const ushort MagicWithDefaults = 0x671C;

    /// <summary>머리 길이 — magic(2) + num_params(2) + total_params(2).</summary>
    public const int HeaderLength = 6;

    /// <summary>곳간(page) 크기 — 항목이 걸쳐서는 안 되는 경계.</summary>
    public const int BlockSize = 256;

    /// <summary>param.pck 바이트 → <see cref="ParamPackFile"/>. 형식이 맞지 않으면 <see cref="FormatException"/>이다.</summary>
    public static ParamPackFile Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderLength)
            throw new FormatException(
                $"param.pck가 {data.Length}바이트로 머리({HeaderLength}바이트)보다 짧습니다.");
        // Fields are little-endian. num_params is kept but never checked; only total_params is
        // compared to the count of entries read.
        var magic = BinaryPrimitives.ReadUInt16LittleEndian(data);
        var numParams = BinaryPrimitives.ReadUInt16LittleEndian(data[2..]);
        var totalParams = BinaryPrimitives.ReadUInt16LittleEndian(data[4..]);
        if (magic != Magic && magic != MagicWithDefaults)
            throw new FormatException(
                $"param.pck magic 0x{magic:X4}이 0x{Magic:X4}·0x{MagicWithDefaults:X4}가 아닙니다.");
        var withDefaults = magic == MagicWithDefaults;

        var entries = new List<ParamPackEntry>(totalParams);
        // Borrowed 15 plus written 16 is at most 31 bytes, so 32 always holds a full name. Bytes
        // past the current name are stale and never read.
        var previous = new byte[32];  // 앞 이름 — 이번 이름이 그 앞부분을 빌려 온다
        // Length of the previous full name. It is 0 before the first entry, so the first entry
        // cannot borrow.
        var prefix = 0;
        var position = HeaderLength;
        // Entries are read back to back. The reader does not check that an entry stays inside its
        // 256-byte page.
        while (position < data.Length)
        {
            // 곳간 끝을 채운 0은 건너뛴다
            while (position < data.Length && data[position] == 0)
                position++;
            // Only zero padding may follow the last entry, so running out here is a normal end.
            if (position >= data.Length)
                break;
            if (position + 2 > data.Length)
                throw new FormatException($"param.pck {position}바이트에서 항목 머리가 잘렸습니다.");
            var kind = data[position];
            var info = data[position + 1];
            // A valid kind is never 0, which is what lets the zero skip above tell padding from an
            // entry.
            var typeCode = kind & 0x0F;
            var subUcFlags = (kind >> 4) & 0x0F;
            if (typeCode is < 1 or > 4)  // INT8·INT16·INT32·FLOAT
                throw new FormatException($"param.pck {position}바이트에서 모르는 종류 0x{typeCode:X}입니다.");
            var hasSep = withDefaults && (subUcFlags & 0b0001) != 0;  // bit 0 = 기본값이 따로 적혔음
            var valueLength = TypeLength((ParamPackType)typeCode);
            var nameLength = (info >> 4) + 1;             // 앞 이름에서 빌리지 않고 적힌 이름 길이
            var previousLength = info & 0x0F;             // 앞 이름에서 빌린 앞부분의 길이
            // Borrowing more than the previous name holds would pull stale bytes from the buffer.
            if (previousLength > prefix)
                throw new FormatException(
                    $"param.pck {position}바이트: 앞 이름과 같은 길이 {previousLength}가 앞 이름 길이 {prefix}보다 깁니다.");
            // Example: an Int16 with 3 written name bytes and a separate default is 2 + 3 + 2 + 2
            // = 9 bytes.
            var length = 2 + nameLength + valueLength + (hasSep ? valueLength : 0);
            if (position + length > data.Length)
                throw new FormatException($"param.pck {position}바이트에서 항목이 잘렸습니다.");
            var fullLength = previousLength + nameLength;
            // Writing after the borrowed part turns the buffer into this name, ready for the next
            // entry to borrow from.
            data.Slice(position + 2, nameLength).CopyTo(previous.AsSpan(previousLength));
            prefix = fullLength;
            var name = Encoding.ASCII.GetString(previous.AsSpan(0, fullLength));
            var valueOffset = position + 2 + nameLength;
            var value = ReadValue((ParamPackType)typeCode, data.Slice(valueOffset, valueLength));
            // Null only in files without defaults.
            double? defaultValue = withDefaults
                ? (hasSep ? ReadValue((ParamPackType)typeCode, data.Slice(valueOffset + valueLength, valueLength)) : value)  // 따로 적힌 기본값이 없으면 기본값은 값과 같다
                : null;
            entries.Add(new ParamPackEntry(name, value, (ParamPackType)typeCode, defaultValue));
            position += length;
        }
        // A file cut at a page boundary still parses entry by entry, so this count is where
        // truncation shows.
        if (entries.Count != totalParams)
            throw new FormatException(
                $"param.pck 항목 {entries.Count}개가 total_params {totalParams}와 다릅니다(파일이 잘렸거나 형식이 다릅니다).");
        return new ParamPackFile(entries, numParams, totalParams, withDefaults);
    }

    /// <summary>
    /// 항목 → param.pck 바이트 — 항목마다 종류·이름 바이트, 앞 이름에서 빌리지 않은 이름, 값, 값과 다른 기본값을 곳간(256바이트)에 이어 적고,
    /// 곳간에 들어가지 않는 항목은 0으로 채운 뒤 다음 곳간에 적는다. <paramref name="withDefaults"/>이면 magic 0x671C(기본값 파일)다.
    /// </summary>
    public static byte[] Build(IReadOnlyList<ParamPackEntry> entries, bool withDefaults = false)
    {
        var output = new List<byte>(HeaderLength + entries.Count * 16);
        Span<byte> header = stackalloc byte[HeaderLength];
        BinaryPrimitives.WriteUInt16LittleEndian(header, withDefaults ? MagicWithDefaults : Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(header[2..], (ushort)entries.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(header[4..], (ushort)entries.Count);
        output.AddRange(header.ToArray());

        var previous = Array.Empty<byte>();
        foreach (var entry in entries)
        {
            var name = Encoding.ASCII.GetBytes(entry.Name);
            // 16 is the limit because the name byte stores written length − 1 in 4 bits.
            if (name.Length is > 16 or 0)
                throw new ArgumentException(
                    $"파라미터 이름 '{entry.Name}'은 1~16바이트여야 합니다.", nameof(entries));
            var prefix = 0;
            // Borrow at most 15, the size of the 4-bit field, and always leave at least one byte
            // to write, since written length − 1 cannot be negative. Example: after GX_CMD_UP,
            // GX_CMD_DN borrows 7 and writes DN, giving name byte 0x17.
            while (prefix < 15 && prefix < previous.Length && prefix < name.Length - 1
                   && previous[prefix] == name[prefix])
                prefix++;
            var nameLength = name.Length - prefix;
            // Equal defaults are left out and read back as the value. A null Default in a defaults
            // file also reads back as the value.
            var hasSep = withDefaults && entry.Default is { } d && d != entry.Value;
            // 곳간(page)에 들어가지 않으면 0으로 채우고 다음 곳간의 꼭대기로 넘긴다
            var valueLength = TypeLength(entry.Type);
            var entryLength = 2 + nameLength + valueLength + (hasSep ? valueLength : 0);
            // The offset counts the 6-byte header in page 0. The largest entry is 2 + 16 + 4 + 4 =
            // 26 bytes, so it always fits on a fresh page. Example: at offset 250 in a page, a
            // 9-byte entry would end at 259, so 6 zeros are written first.
            if (output.Count % BlockSize + entryLength > BlockSize)
                while (output.Count % BlockSize != 0)
                    output.Add(0);

            // 종류 바이트: 아래 4비트 종류 | 위 4비트의 bit 0 = 기본값이 따로 적힘
            // 이름 바이트: 위 4비트 적힌 이름 길이 − 1 | 아래 4비트 앞 이름에서 빌린 길이
            output.Add((byte)((byte)entry.Type | (hasSep ? 0b0001 << 4 : 0)));
            output.Add((byte)(((nameLength - 1) << 4) | prefix));
            output.AddRange(name.AsSpan(prefix).ToArray());
            WriteValue(output, entry.Type, entry.Value);
            if (hasSep)
                WriteValue(output, entry.Type, entry.Default!.Value);
            // The next entry borrows from the full name, not just the written part.
            previous = name;
        }
        return output.ToArray();
    }

    /// <summary>
    /// Build calls this before padding or writing, so an unknown type throws before anything of
    /// that entry is added.
    /// </summary>
    private static int TypeLength(ParamPackType type) => type switch
    {
        ParamPackType.Int8 => 1,
        ParamPackType.Int16 => 2,
        ParamPackType.Int32 => 4,
        ParamPackType.Float => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    /// <summary>
    /// Every type comes back as double. Int32 and float convert exactly, so writing back reproduces
    /// the same bytes.
    /// </summary>
    private static double ReadValue(ParamPackType type, ReadOnlySpan<byte> bytes) => type switch
    {
        ParamPackType.Int8 => (sbyte)bytes[0],
        ParamPackType.Int16 => BinaryPrimitives.ReadInt16LittleEndian(bytes),
        ParamPackType.Int32 => (double)BinaryPrimitives.ReadInt32LittleEndian(bytes),
        ParamPackType.Float => BinaryPrimitives.ReadSingleLittleEndian(bytes),
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
    };

    private static void WriteValue(List<byte> output, ParamPackType type, double value)
    {
        Span<byte> buffer = stackalloc byte[4];
        switch (type)
        {
            case ParamPackType.Int8:
                // Fractions are truncated toward zero. unchecked lets a negative sbyte become its
                // two's-complement byte.
                output.Add(unchecked((byte)(sbyte)value));
                break;
            case ParamPackType.Int16:
                BinaryPrimitives.WriteInt16LittleEndian(buffer, (short)value);
                output.AddRange(buffer[..2].ToArray());
                break;
            case ParamPackType.Int32:
                BinaryPrimitives.WriteInt32LittleEndian(buffer, (int)value);
                output.AddRange(buffer.ToArray());
                break;
            // Only Float reaches here from Build, since TypeLength has already rejected other
            // types.
            default:
                BinaryPrimitives.WriteSingleLittleEndian(buffer, (float)value);
                output.AddRange(buffer.ToArray());
                break;
        }
    }
}
