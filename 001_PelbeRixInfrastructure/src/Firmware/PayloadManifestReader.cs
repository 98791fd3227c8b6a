/*
 * Extracts partition names from a payload.bin stream. ReadPartitionNames checks the four-byte
 * magic, reads the big-endian version and manifest size, and skips a 4-byte field when the version
 * is 2 or higher. It then loads the manifest whole and passes it to ReadNames, which scans
 * top-level protobuf fields and hands each field-13 message to ReadPartitionName. A short read, a
 * wrong magic or an out-of-range size yields an empty list. Malformed manifest data ends the scan
 * and keeps the names found so far.
 */
using System.Buffers.Binary;
using System.Text;

namespace PelbeRix.Infrastructure.Firmware;

public static class PayloadManifestReader
{
    public static IReadOnlyList<string> ReadPartitionNames(Stream stream)
    {
        var magic = new byte[4];
        if (!ReadExact(stream, magic) || magic[0] != 'C' || magic[1] != 'r' || magic[2] != 'A' || magic[3] != 'U')
            return Array.Empty<string>();
        var longBuffer = new byte[8];
        if (!ReadExact(stream, longBuffer)) return Array.Empty<string>();
        var version = BinaryPrimitives.ReadUInt64BigEndian(longBuffer);
        if (!ReadExact(stream, longBuffer)) return Array.Empty<string>();
        var manifestSize = BinaryPrimitives.ReadUInt64BigEndian(longBuffer);
        if (version >= 2)
        {
            var metadataSignatureSize = new byte[4];
            if (!ReadExact(stream, metadataSignatureSize)) return Array.Empty<string>();
        }
        // A zero size or one over 8 MiB is rejected before allocating, so the byte array stays
        // bounded.
        if (manifestSize == 0 || manifestSize > 8 * 1024 * 1024) return Array.Empty<string>();
        var manifest = new byte[manifestSize];
        if (!ReadExact(stream, manifest)) return Array.Empty<string>();
        return ReadNames(manifest);
    }

    private static List<string> ReadNames(ReadOnlySpan<byte> manifest)
    {
        var names = new List<string>();
        var offset = 0;
        while (offset < manifest.Length)
        {
            if (!TryReadVarint(manifest, ref offset, out var tag)) break;
            // A protobuf tag carries the field number above the low 3 bits and the wire type in
            // them; for example, tag 0x6A (106) gives field 13 and wire type 2.
            var field = (int)(tag >> 3);
            var wire = (int)(tag & 7);
            // Wire types 0 (varint), 1 (8 bytes), 2 (length-delimited) and 5 (4 bytes) are stepped
            // over; any other type ends the scan.
            switch (wire)
            {
                case 0:
                    if (!TryReadVarint(manifest, ref offset, out _)) return names;
                    break;
                case 1:
                    offset += 8;
                    break;
                case 5:
                    offset += 4;
                    break;
                case 2:
                    if (!TryReadVarint(manifest, ref offset, out var length)) return names;
                    // The length must fit in an int and in the remaining bytes, so the Slice below
                    // stays inside the manifest.
                    if (length > int.MaxValue || (int)length > manifest.Length - offset) return names;
                    var message = manifest.Slice(offset, (int)length);
                    offset += (int)length;
                    if (field == 13)
                    {
                        var name = ReadPartitionName(message);
                        if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                    }
                    break;
                default:
                    return names;
            }
        }
        return names;
    }

    /// <summary>
    /// Returns the first field-1 string of the nested message as UTF-8, or null when it is absent
    /// or the message is malformed.
    /// </summary>
    private static string? ReadPartitionName(ReadOnlySpan<byte> message)
    {
        var offset = 0;
        while (offset < message.Length)
        {
            if (!TryReadVarint(message, ref offset, out var tag)) return null;
            var field = (int)(tag >> 3);
            var wire = (int)(tag & 7);
            switch (wire)
            {
                case 2:
                    if (!TryReadVarint(message, ref offset, out var length) || length > (ulong)(message.Length - offset)) return null;
                    if (field == 1) return Encoding.UTF8.GetString(message.Slice(offset, (int)length));
                    offset += (int)length;
                    break;
                case 0:
                    if (!TryReadVarint(message, ref offset, out _)) return null;
                    break;
                case 5:
                    offset += 4;
                    break;
                case 1:
                    offset += 8;
                    break;
                default:
                    return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Decodes a little-endian base-128 varint: bytes 0xAC 0x02 give 0x2C plus 0x02 shifted by 7,
    /// which is 44 + 256 = 300. It fails if the data runs out before a byte without the high bit,
    /// or after ten bytes.
    /// </summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> data, ref int index, out ulong value)
    {
        value = 0;
        for (var shift = 0; index < data.Length && shift < 64; shift += 7)
        {
            var part = data[index++];
            value |= (ulong)(part & 0x7F) << shift;
            if ((part & 0x80) == 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false when the stream ends before the buffer fills, which callers treat as an
    /// unreadable header.
    /// </summary>
    private static bool ReadExact(Stream stream, Span<byte> buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer[offset..]);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
