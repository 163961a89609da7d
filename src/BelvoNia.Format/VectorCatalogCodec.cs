/*
 * Turns a list of collection metadata rows into the catalog region's bytes and back. Encode writes
 * a little-endian u32 row count, then one row per entry through WriteEntry, and throws if an id
 * does not match its list position. TryDecode reads the count, then calls TryReadEntry repeatedly
 * with a shared offset that each row advances. It returns a format error on truncation, bad field
 * values or leftover bytes. Collection ids are not stored in the bytes: decoding gives each row
 * the index it was read at.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format;

/// <summary>Metadata row for one collection stored in the catalog region (dense ids 0…n−1).</summary>
public sealed class VectorCatalogEntry
{
    public VectorCatalogEntry(uint collectionId, string name, uint dimensions, byte metric, byte modality = 0)
    {
        CollectionId = collectionId;
        Name = name;
        Dimensions = dimensions;
        Metric = metric;
        Modality = modality;
    }

    public uint CollectionId { get; }

    public string Name { get; }

    public uint Dimensions { get; }

    public byte Metric { get; }

    /// <summary>
    /// Modality byte; decoding accepts 0–5.
    /// </summary>
    public byte Modality { get; }
}

/// <summary>
/// Encodes/decodes the catalog region.
/// Starts with u32 collection_count; each collection row: u16 name_utf8_byte_length, name bytes, u32 dims, u8 metric, u8 modality.
/// </summary>
public static class VectorCatalogCodec
{
    public static byte[] Encode(IReadOnlyList<VectorCatalogEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        using MemoryStream ms = new();
        // The same 4-byte scratch buffer is passed to WriteEntry and reused there for both the u16
        // name length and the u32 dimensions.
        Span<byte> u32 = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(u32[..4], (uint)entries.Count);
        ms.Write(u32[..4]);
        for (int i = 0; i < entries.Count; i++)
        {
            // Throws ArgumentException on the first entry whose id differs from i or whose UTF-8
            // name is longer than 65535 bytes.
            WriteEntry(ms, u32, entries[i], i);
        }

        return ms.ToArray();
    }

    public static Result<ImmutableArray<VectorCatalogEntry>> TryDecode(ReadOnlySpan<byte> region)
    {
        if (region.Length < 4)
        {
            return Result.Error<ImmutableArray<VectorCatalogEntry>>(VectorErrors.Format("Catalog region truncated (need collection_count)."));
        }

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(region[..4]);
        int offset = 4;
        // The capacity is capped because count comes from the input. Every row takes at least 8
        // bytes (2 for the length, 4 for dims, 1 for metric and 1 for modality, with an empty
        // name), so a 20-byte region claiming 1,000,000 rows reserves only 2 slots.
        ImmutableArray<VectorCatalogEntry>.Builder list = ImmutableArray.CreateBuilder<VectorCatalogEntry>((int)Math.Min(count, (uint)(region.Length / 8)));
        for (uint i = 0; i < count; i++)
        {
            var row = TryReadEntry(region, ref offset, i);
            if (!row.IsSuccess(out var value, out var err))
            {
                return Result.Error<ImmutableArray<VectorCatalogEntry>>(err);
            }

            list.Add(value);
        }

        // Every byte must belong to a row: if the rows end at byte 30 of a 32-byte region,
        // decoding fails and reports 2 trailing bytes.
        if (offset != region.Length)
        {
            return Result.Error<ImmutableArray<VectorCatalogEntry>>(
                VectorErrors.Format($"Catalog has {region.Length - offset} trailing byte(s)."));
        }

        return Result.Success(list.ToImmutable());
    }

    private static void WriteEntry(MemoryStream ms, Span<byte> scratch, VectorCatalogEntry entry, int index)
    {
        // Casting to int turns ids above int.MaxValue negative, so they fail this comparison
        // instead of matching any index.
        if ((int)entry.CollectionId != index)
        {
            throw new ArgumentException($"Catalog entries must be dense ids 0..n-1 in order (got id {entry.CollectionId} at index {index}).", nameof(entry));
        }

        byte[] nameBytes = Encoding.UTF8.GetBytes(entry.Name);
        if (nameBytes.Length > ushort.MaxValue)
        {
            throw new ArgumentException($"Collection name too long ({nameBytes.Length}).", nameof(entry));
        }

        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], (ushort)nameBytes.Length);
        ms.Write(scratch[..2]);
        ms.Write(nameBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], entry.Dimensions);
        ms.Write(scratch[..4]);
        ms.WriteByte(entry.Metric);
        ms.WriteByte(entry.Modality);
    }

    private static Result<VectorCatalogEntry> TryReadEntry(ReadOnlySpan<byte> region, ref int offset, uint index)
    {
        if (offset + 2 > region.Length)
        {
            return Result.Error<VectorCatalogEntry>(VectorErrors.Format($"Catalog truncated at collection {index} name length."));
        }

        ushort nameLen = BinaryPrimitives.ReadUInt16LittleEndian(region.Slice(offset, 2));
        offset += 2;
        // This checks, in one step, the name bytes plus the 4 dims bytes plus the metric and
        // modality bytes, so the reads below cannot run past the span. For example, offset 6 with
        // nameLen 3 needs a region of at least 15 bytes.
        if (offset + nameLen + 4 + 2 > region.Length)
        {
            return Result.Error<VectorCatalogEntry>(VectorErrors.Format($"Catalog truncated at collection {index} body."));
        }

        string name = Encoding.UTF8.GetString(region.Slice(offset, nameLen));
        offset += nameLen;
        uint dims = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        byte metric = region[offset];
        byte modality = region[offset + 1];
        offset += 2;
        // The value checks run only after the offset has moved past the whole row, and in this
        // order. A row with both an unknown modality and zero dims therefore reports the modality.
        if (modality > 5)
        {
            return Result.Error<VectorCatalogEntry>(VectorErrors.Format($"Catalog modality byte {modality} is unknown (collection {index}). Hint: use 0–5."));
        }

        if (dims == 0)
        {
            return Result.Error<VectorCatalogEntry>(VectorErrors.Format($"Collection '{name}' dimensions must be ≥ 1."));
        }

        // Rejects names made only of whitespace, as well as the empty name that a zero name length
        // produces.
        if (string.IsNullOrWhiteSpace(name))
        {
            return Result.Error<VectorCatalogEntry>(VectorErrors.Format($"Collection id {index} has empty name."));
        }

        return Result.Success(new VectorCatalogEntry(index, name, dims, metric, modality));
    }
}
