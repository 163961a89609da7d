/*
 * Encodes and decodes the per-point TTL region. Encode always writes 20-byte entries, including
 * the collection ID, and writes a null collection as 0. TryDecode reads 20-byte entries for
 * revision 2 and later and 16-byte entries otherwise, which leave CollectionId null. It fails the
 * whole region on a truncated entry, a non-positive expiry or leftover bytes. Entries are returned
 * in file order, and duplicate point IDs are not merged.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format;

/// <summary>
/// Encodes and decodes the per-point TTL sidecar region (REQ-VEC-TTL-006/007): a u32 entry
/// count, then per entry {u64 logical point ID, u32 collection ID (revision &gt;= 2),
/// i64 unix-ms absolute expiry}, little-endian.
/// </summary>
public static class VectorTtlRegionCodec
{
    /// <summary>Encodes the given TTL entries.</summary>
    public static byte[] Encode(IReadOnlyList<VectorTtlEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        using var stream = new MemoryStream();
        // The 8-byte writes use the whole scratch span, and the 4-byte writes use its first half.
        Span<byte> scratch = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], (uint)entries.Count);
        stream.Write(scratch[..4]);
        foreach (var entry in entries)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(scratch, entry.PointId);
            stream.Write(scratch[..8]);
            BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], entry.CollectionId ?? 0);
            stream.Write(scratch[..4]);
            BinaryPrimitives.WriteInt64LittleEndian(scratch, entry.ExpiresAtUnixMilliseconds);
            stream.Write(scratch[..8]);
        }

        return stream.ToArray();
    }

    /// <summary>Decodes TTL entries of the current format revision.</summary>
    public static Result<ImmutableArray<VectorTtlEntry>> TryDecode(ReadOnlySpan<byte> region)
    {
        // Decodes with whatever revision VectorFileHeader.CurrentFormatRevision reports.
        return TryDecode(region, VectorFileHeader.CurrentFormatRevision);
    }

    /// <summary>
    /// Decodes a TTL region of the given format revision. Revision &gt;= 2 records carry a
    /// <c>u32 collection_id</c> scope per entry (REQ-VEC-SET-004C).
    /// </summary>
    public static Result<ImmutableArray<VectorTtlEntry>> TryDecode(ReadOnlySpan<byte> region, ushort formatRevision)
    {
        if (region.Length < 4)
        {
            return Result.Error<ImmutableArray<VectorTtlEntry>>(VectorErrors.Format("TTL region truncated."));
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(region[..4]);
        var offset = 4;
        // Revision 2 entries are 8 ID + 4 collection + 8 expiry = 20 bytes, and revision 1 entries
        // are 8 + 8 = 16 bytes.
        var entryBytes = formatRevision >= 2 ? 20 : 16;
        // The capacity is capped by how many whole entries fit in the remaining bytes, so a
        // corrupt count can't force a large allocation.
        var builder = ImmutableArray.CreateBuilder<VectorTtlEntry>(
            (int)Math.Min(count, (uint)(region.Length - offset) / (uint)entryBytes));
        for (uint i = 0; i < count; i++)
        {
            // The whole entry is checked up front, so none of the following slices can go out of
            // range.
            if (offset + entryBytes > region.Length)
            {
                return Result.Error<ImmutableArray<VectorTtlEntry>>(
                    VectorErrors.Format($"TTL entry {i} truncated."));
            }

            var pointId = BinaryPrimitives.ReadUInt64LittleEndian(region.Slice(offset, 8));
            offset += 8;
            uint? collectionId = null;
            if (formatRevision >= 2)
            {
                collectionId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
                offset += 4;
            }

            var expiresAt = BinaryPrimitives.ReadInt64LittleEndian(region.Slice(offset, 8));
            offset += 8;
            // A zero or negative expiry rejects the entire region, not just this entry, and no
            // records are returned.
            if (expiresAt <= 0)
            {
                return Result.Error<ImmutableArray<VectorTtlEntry>>(
                    VectorErrors.Format($"TTL entry for point {pointId} has non-positive expiry."));
            }

            builder.Add(new VectorTtlEntry(pointId, expiresAt, collectionId));
        }

        // A region longer than the count implies is rejected; for example, 4 + 20 + 3 bytes with a
        // count of 1 at revision 2 reports 3 trailing bytes.
        if (offset != region.Length)
        {
            return Result.Error<ImmutableArray<VectorTtlEntry>>(
                VectorErrors.Format($"TTL region has {region.Length - offset} trailing byte(s)."));
        }

        return Result.Success(builder.ToImmutable());
    }
}
