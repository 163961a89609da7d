/*
 * Serializes a list of vector point records into one little-endian byte array, and parses such an
 * array back. Decode failures come back as error results rather than exceptions. Encode writes the
 * count, then each record's header and floats. TryDecode walks the same layout with a running
 * offset and checks bounds before each read, so both methods must keep the same field order and
 * widths.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using Robotico.Result;

namespace BelvoNia.Format;

/// <summary>
/// Point-region codec, little-endian: point_count(u64). Each record i:
/// point_id(u64), collection_id(u32), dense_dims(u32), then dense_dims f32.
/// </summary>
public static class VectorPointRegionCodec
{
    public static byte[] Encode(IReadOnlyList<VectorPointRecord> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        using var ms = new MemoryStream();
        // Scratch buffers reused for every field; each value is copied into the stream right after
        // it is written here.
        Span<byte> u8 = stackalloc byte[8];
        Span<byte> u4 = stackalloc byte[4];

        BinaryPrimitives.WriteUInt64LittleEndian(u8, (ulong)points.Count);
        ms.Write(u8);
        foreach (var p in points)
        {
            // A null Dense throws partway through, so no partial array is returned.
            ArgumentNullException.ThrowIfNull(p.Dense, nameof(points));
            BinaryPrimitives.WriteUInt64LittleEndian(u8, p.PointId);
            ms.Write(u8);
            BinaryPrimitives.WriteUInt32LittleEndian(u4, p.CollectionId);
            ms.Write(u4);
            BinaryPrimitives.WriteUInt32LittleEndian(u4, (uint)p.Dense.Length);
            ms.Write(u4);
            foreach (var v in p.Dense)
            {
                BinaryPrimitives.WriteSingleLittleEndian(u4, v);
                ms.Write(u4);
            }
        }
        return ms.ToArray();
    }

    public static Result<ImmutableArray<VectorPointRecord>> TryDecode(ReadOnlySpan<byte> region)
    {
        if (region.Length < 8)
            return Result.Error<ImmutableArray<VectorPointRecord>>(VectorErrors.Format("Point region truncated (need point_count)."));

        ulong count = BinaryPrimitives.ReadUInt64LittleEndian(region[..8]);
        // Keeps the loop within what the int-sized builder and arrays can hold.
        if (count > int.MaxValue)
            return Result.Error<ImmutableArray<VectorPointRecord>>(VectorErrors.Format($"Point count {count} exceeds supported limit."));

        int pos = 8;
        const int minRecordSize = 8 + 4 + 4;
        // The capacity is capped by how many minimum-size records the remaining bytes could hold,
        // so a large declared count backed by few bytes doesn't preallocate much. For a 40-byte
        // region with count 1000, the cap is (40-8)/16 = 2.
        int capacity = (int)Math.Min(count, (ulong)((region.Length - pos) / minRecordSize));
        var builder = ImmutableArray.CreateBuilder<VectorPointRecord>(capacity);
        for (ulong i = 0; i < count; i++)
        {
            if (pos + minRecordSize > region.Length)
                return Result.Error<ImmutableArray<VectorPointRecord>>(VectorErrors.Format($"Point region truncated at record {i} header."));

            ulong pointId = BinaryPrimitives.ReadUInt64LittleEndian(region.Slice(pos, 8)); pos += 8;
            uint collectionId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(pos, 4)); pos += 4;
            uint dims = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(pos, 4)); pos += 4;

            // Computed as long so that dims near uint.MaxValue times 4 cannot overflow before the
            // bounds check.
            long dataLen = (long)dims * sizeof(float);
            if (pos + dataLen > region.Length)
                return Result.Error<ImmutableArray<VectorPointRecord>>(VectorErrors.Format($"Point region truncated at record {i} dense vector (dims={dims})."));

            float[] dense = dims == 0 ? Array.Empty<float>() : new float[(int)dims];
            for (uint j = 0; j < dims; j++)
            {
                dense[j] = BinaryPrimitives.ReadSingleLittleEndian(region.Slice(pos, 4)); pos += 4;
            }
            builder.Add(new VectorPointRecord(pointId, collectionId, dense));
        }

        // The whole region must be consumed; leftover bytes after the last record are rejected.
        if (pos != region.Length)
            return Result.Error<ImmutableArray<VectorPointRecord>>(VectorErrors.Format($"Point region has {region.Length - pos} trailing byte(s)."));

        return Result.Success(builder.ToImmutable());
    }
}
