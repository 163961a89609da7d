/*
 * Serialises payload cells to a stream and parses them back from a byte span, both in one
 * little-endian layout. The layout is a u16 cell count, then for each cell a u16 name length, the
 * UTF-8 name bytes, a kind byte and a kind-specific value. WriteCells drives WriteCell, which
 * dispatches on Kind to scalar writes or the array helpers. TryReadCells drives TryReadCell, which
 * reads the shared cell header and dispatches to one Read method per kind. The readers share a ref
 * offset that each step advances, so cells are consumed strictly in order, and failures come back
 * as Result errors rather than exceptions.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format;

public static class VectorPayloadCellCodec
{
    public static void WriteCells(Stream stream, IReadOnlyList<VectorPayloadCell> cells)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(cells);
        // One 8-byte buffer is reused for every fixed-width field; each field goes to the stream
        // before the next field overwrites the buffer.
        Span<byte> scratch = stackalloc byte[8];
        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], (ushort)cells.Count);
        stream.Write(scratch[..2]);
        foreach (var cell in cells) { WriteCell(stream, cell, scratch); }
    }

    /// <summary>
    /// Reads the count, then that many cells starting at offset; on success offset points just past
    /// the last cell. The first failing cell's error is returned unchanged, and offset is left
    /// wherever that read stopped.
    /// </summary>
    public static Result<ImmutableArray<VectorPayloadCell>> TryReadCells(ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset + 2 > bytes.Length)
        {
            return Result.Error<ImmutableArray<VectorPayloadCell>>(VectorErrors.Format("Payload cells truncated at count."));
        }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
        offset += 2;
        // The count is a u16, so the preallocated capacity is at most 65535.
        var builder = ImmutableArray.CreateBuilder<VectorPayloadCell>(count);
        for (var i = 0; i < count; i++)
        {
            var cell = TryReadCell(bytes, ref offset);
            if (!cell.IsSuccess(out var c, out var err)) { return Result.Error<ImmutableArray<VectorPayloadCell>>(err); }

            builder.Add(c);
        }

        return Result.Success(builder.ToImmutable());
    }

    private static void WriteCell(Stream stream, VectorPayloadCell cell, Span<byte> scratch)
    {
        // Example: FromInt64("id", 5) takes 2 length bytes, 2 name bytes, 1 kind byte and 8 value
        // bytes, 13 bytes in all.
        var nameBytes = Encoding.UTF8.GetBytes(cell.Name);
        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], (ushort)nameBytes.Length);
        stream.Write(scratch[..2]);
        stream.Write(nameBytes);
        stream.WriteByte((byte)cell.Kind);
        switch (cell.Kind)
        {
            case VectorPayloadKind.Utf8String:
            {
                // A null Utf8 is written as an empty string, so it reads back as "" rather than
                // null. The checked cast throws OverflowException for values over 65535 UTF-8
                // bytes.
                var valueBytes = Encoding.UTF8.GetBytes(cell.Utf8 ?? string.Empty);
                BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], checked((ushort)valueBytes.Length));
                stream.Write(scratch[..2]);
                stream.Write(valueBytes);
                break;
            }

            case VectorPayloadKind.Int64:
            {
                BinaryPrimitives.WriteInt64LittleEndian(scratch[..8], cell.Int64);
                stream.Write(scratch[..8]);
                break;
            }

            case VectorPayloadKind.Double:
            {
                BinaryPrimitives.WriteDoubleLittleEndian(scratch[..8], cell.Double);
                stream.Write(scratch[..8]);
                break;
            }

            case VectorPayloadKind.Boolean:
            {
                // Written as 0 or 1; ReadBool treats any nonzero byte as true.
                stream.WriteByte(cell.Boolean ? (byte)1 : (byte)0);
                break;
            }

            case VectorPayloadKind.DateTimeUnixMs:
            {
                // Uses the same 8-byte encoding as Int64; only the kind byte tells the two apart
                // on read.
                BinaryPrimitives.WriteInt64LittleEndian(scratch[..8], cell.Int64);
                stream.Write(scratch[..8]);
                break;
            }

            case VectorPayloadKind.Utf8StringArray:
            {
                WriteUtf8Array(stream, cell.Utf8Array, scratch);
                break;
            }

            case VectorPayloadKind.Int64Array:
            {
                WriteInt64Array(stream, cell.Int64Array, scratch);
                break;
            }

            default:
                // Writing throws for an unrecognised kind, whereas TryReadCell reports one as a
                // Result error.
                throw new InvalidOperationException($"Unsupported payload kind {cell.Kind}.");
        }
    }

    private static Result<VectorPayloadCell> TryReadCell(ReadOnlySpan<byte> bytes, ref int offset)
    {
        // Requires the 2-byte name length plus at least the kind byte before anything is read.
        if (offset + 2 + 1 > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Payload cell truncated at name/kind.")); }

        var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
        offset += 2;
        // The +1 makes sure the kind byte after the name is in range before it is indexed.
        if (offset + nameLength + 1 > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Payload cell name truncated.")); }

        var name = Encoding.UTF8.GetString(bytes.Slice(offset, nameLength));
        offset += nameLength;
        // Any byte value casts to the enum; the switch below turns values outside the seven
        // handled kinds into an error.
        var kind = (VectorPayloadKind)bytes[offset];
        offset += 1;
        return kind switch
        {
            VectorPayloadKind.Utf8String => ReadUtf8(name, bytes, ref offset),
            VectorPayloadKind.Int64 => ReadInt64(name, bytes, ref offset),
            VectorPayloadKind.Double => ReadDouble(name, bytes, ref offset),
            VectorPayloadKind.Boolean => ReadBool(name, bytes, ref offset),
            VectorPayloadKind.DateTimeUnixMs => ReadDateTime(name, bytes, ref offset),
            VectorPayloadKind.Utf8StringArray => ReadUtf8Array(name, bytes, ref offset),
            VectorPayloadKind.Int64Array => ReadInt64Array(name, bytes, ref offset),
            _ => Result.Error<VectorPayloadCell>(VectorErrors.Format($"Unknown payload kind {(byte)kind}."))
        };
    }

    /// <summary>
    /// Reads a length-prefixed string: a u16 byte count, then the UTF-8 bytes. The prefix is
    /// consumed before the value check, so a truncated value leaves offset two bytes further on.
    /// </summary>
    private static Result<VectorPayloadCell> ReadUtf8(string name, ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset + 2 > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Utf8 payload truncated.")); }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
        offset += 2;
        if (offset + length > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Utf8 payload value truncated.")); }

        var value = Encoding.UTF8.GetString(bytes.Slice(offset, length));
        offset += length;
        return Result.Success(VectorPayloadCell.FromUtf8(name, value));
    }

    private static Result<VectorPayloadCell> ReadInt64(string name, ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset + 8 > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Int64 payload truncated.")); }

        var value = BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(offset, 8));
        offset += 8;
        return Result.Success(VectorPayloadCell.FromInt64(name, value));
    }

    private static Result<VectorPayloadCell> ReadDouble(string name, ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset + 8 > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Double payload truncated.")); }

        var value = BinaryPrimitives.ReadDoubleLittleEndian(bytes.Slice(offset, 8));
        offset += 8;
        return Result.Success(VectorPayloadCell.FromDouble(name, value));
    }

    private static Result<VectorPayloadCell> ReadBool(string name, ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset >= bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Boolean payload truncated.")); }

        var value = bytes[offset] != 0;
        offset += 1;
        return Result.Success(VectorPayloadCell.FromBoolean(name, value));
    }

    private static void WriteUtf8Array(Stream stream, ImmutableArray<string> values, Span<byte> scratch)
    {
        // Layout is a u16 item count, then for each item a u16 byte length and its UTF-8 bytes.
        // The checked casts throw OverflowException beyond 65535 items or 65535 bytes per item.
        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], checked((ushort)values.Length));
        stream.Write(scratch[..2]);
        foreach (var value in values)
        {
            var valueBytes = Encoding.UTF8.GetBytes(value);
            BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], checked((ushort)valueBytes.Length));
            stream.Write(scratch[..2]);
            stream.Write(valueBytes);
        }
    }

    private static void WriteInt64Array(Stream stream, ImmutableArray<long> values, Span<byte> scratch)
    {
        // Layout is a u16 item count, then 8 bytes per item; for example, three values take 2 + 24
        // = 26 bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], checked((ushort)values.Length));
        stream.Write(scratch[..2]);
        foreach (var v in values)
        {
            BinaryPrimitives.WriteInt64LittleEndian(scratch[..8], v);
            stream.Write(scratch[..8]);
        }
    }

    private static Result<VectorPayloadCell> ReadDateTime(string name, ReadOnlySpan<byte> bytes, ref int offset)
    {
        // Reuses the Int64 reader for the bounds check and decoding, then rebuilds the cell so its
        // Kind is DateTimeUnixMs rather than Int64.
        var inner = ReadInt64(name, bytes, ref offset);
        if (!inner.IsSuccess(out var cell, out var err)) { return Result.Error<VectorPayloadCell>(err); }

        return Result.Success(VectorPayloadCell.FromDateTimeUnixMs(name, cell.Int64));
    }

    private static Result<VectorPayloadCell> ReadUtf8Array(string name, ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset + 2 > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Utf8 array payload truncated.")); }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
        offset += 2;
        // Capacity comes from the u16 count (at most 65535), so it is allocated before any item is
        // checked against the remaining bytes.
        var builder = ImmutableArray.CreateBuilder<string>(count);
        for (var i = 0; i < count; i++)
        {
            // Each item is bounds-checked on its own, so a count larger than the data fails at the
            // first missing item.
            if (offset + 2 > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Utf8 array item truncated.")); }

            var length = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
            offset += 2;
            if (offset + length > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Utf8 array item value truncated.")); }

            builder.Add(Encoding.UTF8.GetString(bytes.Slice(offset, length)));
            offset += length;
        }

        return Result.Success(VectorPayloadCell.FromUtf8Array(name, builder.ToImmutable()));
    }

    private static Result<VectorPayloadCell> ReadInt64Array(string name, ReadOnlySpan<byte> bytes, ref int offset)
    {
        if (offset + 2 > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Int64 array payload truncated.")); }

        var count = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
        offset += 2;
        var builder = ImmutableArray.CreateBuilder<long>(count);
        for (var i = 0; i < count; i++)
        {
            if (offset + 8 > bytes.Length) { return Result.Error<VectorPayloadCell>(VectorErrors.Format("Int64 array item truncated.")); }

            builder.Add(BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(offset, 8)));
            offset += 8;
        }

        return Result.Success(VectorPayloadCell.FromInt64Array(name, builder.ToImmutable()));
    }
}
