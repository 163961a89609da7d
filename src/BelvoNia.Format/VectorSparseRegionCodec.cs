/*
 * Encodes and decodes the sparse-vector region: a u32 point count, then per point a u64 point ID,
 * a u32 collection ID, a u32 term count and that many terms, each a u16 byte length, the UTF-8
 * text and an f32 weight, all little-endian. Encode always writes the collection ID field.
 * TryDecode reads the count, then calls TryReadPoint for each point. TryReadPoint reads the point
 * header, whose width depends on the revision, and hands off to TryReadTerms. The offset is passed
 * by ref through these calls, so each read starts where the previous one stopped. Any short read
 * stops decoding with an error result, and so do bytes left over after the last point.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format;

/// <summary>Encodes and decodes the sparse-vectors region of REQ-VEC-004.</summary>
public static class VectorSparseRegionCodec
{
    /// <summary>Encodes the point records in the given order.</summary>
    public static byte[] Encode(IReadOnlyList<VectorSparsePointRecord> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        using var stream = new MemoryStream();
        // One 8-byte scratch buffer is reused for every field, and each write takes a prefix slice
        // the size of that field.
        Span<byte> scratch = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], (uint)points.Count);
        stream.Write(scratch[..4]);
        foreach (var point in points)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(scratch[..8], point.PointId);
            stream.Write(scratch[..8]);
            // A null collection is written as 0, so a record decoded with revision 2 or later
            // comes back with CollectionId 0 rather than null.
            BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], point.CollectionId ?? 0);
            stream.Write(scratch[..4]);
            BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], (uint)point.Terms.Length);
            stream.Write(scratch[..4]);
            foreach (var term in point.Terms)
            {
                var termBytes = Encoding.UTF8.GetBytes(term.Term);
                // The prefix is the UTF-8 byte count, not the character count; for example, "café"
                // gets a prefix of 5 because é takes two bytes.
                BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], (ushort)termBytes.Length);
                stream.Write(scratch[..2]);
                stream.Write(termBytes);
                BinaryPrimitives.WriteSingleLittleEndian(scratch[..4], term.Weight);
                stream.Write(scratch[..4]);
            }
        }

        return stream.ToArray();
    }

    /// <summary>Decodes a sparse region of the current format revision.</summary>
    public static Result<ImmutableArray<VectorSparsePointRecord>> TryDecode(ReadOnlySpan<byte> region)
    {
        // Uses whatever revision VectorFileHeader.CurrentFormatRevision reports.
        return TryDecode(region, VectorFileHeader.CurrentFormatRevision);
    }

    /// <summary>
    /// Decodes a sparse region of the given format revision. Revision &gt;= 2 records carry a
    /// <c>u32 collection_id</c> scope per point (REQ-VEC-SET-004C).
    /// </summary>
    public static Result<ImmutableArray<VectorSparsePointRecord>> TryDecode(ReadOnlySpan<byte> region, ushort formatRevision)
    {
        // The smallest valid region is the bare count, so an empty point list encodes as exactly
        // four zero bytes.
        if (region.Length < 4)
        {
            return Result.Error<ImmutableArray<VectorSparsePointRecord>>(VectorErrors.Format("Sparse region truncated."));
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(region[..4]);
        var offset = 4;
        // The minimum size of a point is its header with zero terms: 8 ID + 4 term count, plus 4
        // collection ID from revision 2.
        var minPointBytes = formatRevision >= 2 ? 16u : 12u;
        // The capacity is capped by how many minimum-size points fit in the remaining bytes, so a
        // corrupt count can't force a huge allocation. For example, a count of 1,000,000 with 40
        // bytes left at revision 2 gives 40 / 16 = 2. The loop still runs to the declared count
        // and fails at the first truncated point.
        var builder = ImmutableArray.CreateBuilder<VectorSparsePointRecord>(
            (int)Math.Min(count, (uint)(region.Length - offset) / minPointBytes));
        for (uint i = 0; i < count; i++)
        {
            var read = TryReadPoint(region, ref offset, formatRevision, i);
            if (!read.IsSuccess(out var point, out var error))
            {
                return Result.Error<ImmutableArray<VectorSparsePointRecord>>(error);
            }

            builder.Add(point);
        }

        // The declared count must account for every byte of the region; a longer region is
        // rejected rather than partly read.
        if (offset != region.Length)
        {
            return Result.Error<ImmutableArray<VectorSparsePointRecord>>(
                VectorErrors.Format($"Sparse region has {region.Length - offset} trailing byte(s)."));
        }

        return Result.Success(builder.ToImmutable());
    }

    private static Result<VectorSparsePointRecord> TryReadPoint(ReadOnlySpan<byte> region, ref int offset, ushort formatRevision, uint index)
    {
        var pointHeaderBytes = formatRevision >= 2 ? 16 : 12;
        // The whole header is checked at once, so the fixed-size Slice calls below cannot run past
        // the span.
        if (offset + pointHeaderBytes > region.Length)
        {
            return Result.Error<VectorSparsePointRecord>(VectorErrors.Format($"Sparse point {index} truncated."));
        }

        var pointId = BinaryPrimitives.ReadUInt64LittleEndian(region.Slice(offset, 8));
        offset += 8;
        // Revision-1 points have no collection field and keep CollectionId null.
        uint? collectionId = null;
        if (formatRevision >= 2)
        {
            collectionId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
        }
        var termCount = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        return TryReadTerms(region, ref offset, pointId, collectionId, termCount);
    }

    private static Result<VectorSparsePointRecord> TryReadTerms(ReadOnlySpan<byte> region, ref int offset, ulong pointId, uint? collectionId, uint termCount)
    {
        // The smallest term is 6 bytes (2-byte length, empty text, 4-byte weight), which gives the
        // same allocation cap as for points.
        var terms = ImmutableArray.CreateBuilder<(string Term, float Weight)>(
            (int)Math.Min(termCount, (uint)(region.Length - offset) / 6u));
        for (uint j = 0; j < termCount; j++)
        {
            if (offset + 2 > region.Length)
            {
                return Result.Error<VectorSparsePointRecord>(VectorErrors.Format($"Sparse term {j} of point {pointId} truncated."));
            }

            var termLength = BinaryPrimitives.ReadUInt16LittleEndian(region.Slice(offset, 2));
            offset += 2;
            // The text and its trailing weight are checked together; for example, a termLength of
            // 3 needs 7 bytes after the prefix.
            if (offset + termLength + 4 > region.Length)
            {
                return Result.Error<VectorSparsePointRecord>(VectorErrors.Format($"Sparse term payload truncated for point {pointId}."));
            }

            var termText = Encoding.UTF8.GetString(region.Slice(offset, termLength));
            offset += termLength;
            var weight = BinaryPrimitives.ReadSingleLittleEndian(region.Slice(offset, 4));
            offset += 4;
            terms.Add((termText, weight));
        }

        return Result.Success(new VectorSparsePointRecord(pointId, terms.ToImmutable(), collectionId));
    }
}
