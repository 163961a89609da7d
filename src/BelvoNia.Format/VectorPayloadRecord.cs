/*
 * Defines a payload record (point id, optional collection id, cells) and encodes a whole payload
 * region to bytes and back. The region is a u32 schema-entry count and the entries, then a u32
 * record count and the records; each record's cells are handled by VectorPayloadCellCodec. Encode
 * writes everything through a MemoryStream. TryDecode walks the span with one offset through
 * schema entries, then records, and succeeds only if that offset lands exactly on the region's
 * end. formatRevision decides whether records carry a collection id.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format;

public sealed class VectorPayloadRecord
{
    public VectorPayloadRecord(ulong pointId, ImmutableArray<VectorPayloadCell> cells, uint? collectionId = null)
    {
        PointId = pointId;
        Cells = cells;
        CollectionId = collectionId;
    }

    public ulong PointId { get; }
    public ImmutableArray<VectorPayloadCell> Cells { get; }

    /// <summary>
    /// Collection id carried by revision-2 records. Null for records read
    /// with revision 1 and for records created without one.
    /// </summary>
    public uint? CollectionId { get; }
}

public static class VectorPayloadRegionCodec
{
    public static byte[] Encode(IReadOnlyList<VectorPayloadSchemaEntry> schema, IReadOnlyList<VectorPayloadRecord> records)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(records);
        using var stream = new MemoryStream();
        Span<byte> scratch = stackalloc byte[8];
        // The region starts with the schema count, then each entry as a u32 collection id, a u16
        // name length, the UTF-8 name and one kind byte.
        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], checked((uint)schema.Count));
        stream.Write(scratch[..4]);
        foreach (var entry in schema)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], entry.CollectionId);
            stream.Write(scratch[..4]);
            var nameBytes = Encoding.UTF8.GetBytes(entry.FieldName);
            BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], (ushort)nameBytes.Length);
            stream.Write(scratch[..2]);
            stream.Write(nameBytes);
            stream.WriteByte((byte)entry.Kind);
        }

        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], checked((uint)records.Count));
        stream.Write(scratch[..4]);
        foreach (var record in records)
        {
            // Every record is written with its collection id field, so Encode's output matches the
            // layout TryDecode reads when formatRevision is 2 or higher.
            BinaryPrimitives.WriteUInt64LittleEndian(scratch[..8], record.PointId);
            stream.Write(scratch[..8]);
            // A missing collection id is written as 0.
            BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], record.CollectionId ?? 0);
            stream.Write(scratch[..4]);
            VectorPayloadCellCodec.WriteCells(stream, record.Cells);
        }

        return stream.ToArray();
    }

    public static Result<(ImmutableArray<VectorPayloadSchemaEntry> Schema, ImmutableArray<VectorPayloadRecord> Records)> TryDecode(
        ReadOnlySpan<byte> region)
        => TryDecode(region, VectorFileHeader.CurrentFormatRevision);

    public static Result<(ImmutableArray<VectorPayloadSchemaEntry> Schema, ImmutableArray<VectorPayloadRecord> Records)> TryDecode(
        ReadOnlySpan<byte> region,
        ushort formatRevision)
    {
        // Eight bytes is the smallest region: a zero schema count and a zero record count, four
        // bytes each.
        if (region.Length < 8) { return Result.Error<(ImmutableArray<VectorPayloadSchemaEntry>, ImmutableArray<VectorPayloadRecord>)>(VectorErrors.Format("Payload region truncated.")); }

        var schemaCount = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(0, 4));
        var offset = 4;
        // Each schema entry takes at least 7 bytes, so the remaining bytes bound the capacity.
        var schemaCapacity = (int)Math.Min(schemaCount, (uint)((region.Length - offset) / 7));
        var schemaBuilder = ImmutableArray.CreateBuilder<VectorPayloadSchemaEntry>(schemaCapacity);
        for (uint i = 0; i < schemaCount; i++)
        {
            var entryResult = TryReadSchemaEntry(region, ref offset);
            if (!entryResult.IsSuccess(out var entry, out var err)) return Result.Error<(ImmutableArray<VectorPayloadSchemaEntry>, ImmutableArray<VectorPayloadRecord>)>(err);

            schemaBuilder.Add(entry);
        }

        if (offset + 4 > region.Length) { return Result.Error<(ImmutableArray<VectorPayloadSchemaEntry>, ImmutableArray<VectorPayloadRecord>)>(VectorErrors.Format("Payload region truncated at record count.")); }

        var recordCount = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        // Each record takes at least 10 bytes, so the remaining bytes bound the capacity.
        var recordCapacity = (int)Math.Min(recordCount, (uint)((region.Length - offset) / 10));
        var recordsBuilder = ImmutableArray.CreateBuilder<VectorPayloadRecord>(recordCapacity);
        for (uint i = 0; i < recordCount; i++)
        {
            // The loop index is passed only to name the record in error messages.
            var recordResult = TryReadRecord(region, ref offset, formatRevision, i);
            if (!recordResult.IsSuccess(out var record, out var err)) return Result.Error<(ImmutableArray<VectorPayloadSchemaEntry>, ImmutableArray<VectorPayloadRecord>)>(err);

            recordsBuilder.Add(record);
        }

        // Bytes left after the last record are rejected, so the declared counts must account for
        // the whole region.
        if (offset != region.Length) { return Result.Error<(ImmutableArray<VectorPayloadSchemaEntry>, ImmutableArray<VectorPayloadRecord>)>(VectorErrors.Format($"Payload region has {region.Length - offset} trailing byte(s).")); }

        return Result.Success((schemaBuilder.ToImmutable(), recordsBuilder.ToImmutable()));
    }

    private static Result<VectorPayloadRecord> TryReadRecord(ReadOnlySpan<byte> region, ref int offset, ushort formatRevision, uint index)
    {
        // v1 records: point_id (u64) then cells. v2: point_id (u64) then
        // collection_id (u32) then cells.
        if (offset + 8 > region.Length) { return Result.Error<VectorPayloadRecord>(VectorErrors.Format($"Payload record {index} truncated at point_id.")); }

        var pointId = BinaryPrimitives.ReadUInt64LittleEndian(region.Slice(offset, 8));
        offset += 8;
        // Stays null for revisions below 2. Under revision 2, a record encoded without an id reads
        // back as 0, not null.
        uint? collectionId = null;
        if (formatRevision >= 2)
        {
            if (offset + 4 > region.Length) { return Result.Error<VectorPayloadRecord>(VectorErrors.Format($"Payload record {index} truncated at collection_id.")); }

            collectionId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
        }

        var cellsResult = VectorPayloadCellCodec.TryReadCells(region, ref offset);
        if (!cellsResult.IsSuccess(out var cells, out var err)) return Result.Error<VectorPayloadRecord>(err);

        return Result.Success(new VectorPayloadRecord(pointId, cells, collectionId));
    }

    private static Result<VectorPayloadSchemaEntry> TryReadSchemaEntry(ReadOnlySpan<byte> region, ref int offset)
    {
        // Requires the 4-byte collection id, the 2-byte name length and at least the kind byte.
        if (offset + 4 + 2 + 1 > region.Length) return Result.Error<VectorPayloadSchemaEntry>(VectorErrors.Format("Payload schema entry truncated."));

        var collectionId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(region.Slice(offset, 2));
        offset += 2;
        if (offset + nameLength + 1 > region.Length) return Result.Error<VectorPayloadSchemaEntry>(VectorErrors.Format("Payload schema name truncated."));

        var name = Encoding.UTF8.GetString(region.Slice(offset, nameLength));
        offset += nameLength;
        // The kind byte is stored as read, whatever its value.
        var kind = (VectorPayloadKind)region[offset];
        offset += 1;
        return Result.Success(new VectorPayloadSchemaEntry(collectionId, name, kind));
    }
}
