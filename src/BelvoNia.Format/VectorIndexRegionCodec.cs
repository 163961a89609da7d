/*
 * Serializes a segment's index region into a little-endian byte layout and parses it back. The
 * layout is a field directory followed by four count-prefixed trailers: HNSW, IVF, DiskANN and
 * tier. Encode writes them in that fixed order through one shared 16-byte stack scratch buffer.
 * TryDecode reads them in the same order, passing each decoder's ending offset to the next and
 * stopping at the first error. The region may end right after the directory or after any complete
 * trailer from HNSW on; every trailer that follows then decodes as empty. Only the tier decoder
 * rejects leftover bytes, and decode failures come back as Result errors rather than exceptions.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format;

/// <summary>Encoder/decoder for the segment index region + the optional HNSW, IVF, DiskANN, and tier trailers.</summary>
public static class VectorIndexRegionCodec
{
    /// <summary>Encodes the (interned id, field name) directory and empty trailers. (vector-db.md §6.1)</summary>
    public static byte[] Encode(IReadOnlyList<(uint InternedFieldId, string Name)> indexedFields)
        => Encode(indexedFields, Array.Empty<VectorHnswConfigEntry>(), Array.Empty<VectorIvfConfigEntry>(), Array.Empty<VectorDiskAnnConfigEntry>(), Array.Empty<VectorTierConfigEntry>());

    /// <summary>Encodes the directory + HNSW trailer and empty IVF / DiskANN / tier trailers. (vector-db.md §6.1)</summary>
    public static byte[] Encode(IReadOnlyList<(uint InternedFieldId, string Name)> indexedFields, IReadOnlyList<VectorHnswConfigEntry> hnswConfigs)
        => Encode(indexedFields, hnswConfigs, Array.Empty<VectorIvfConfigEntry>(), Array.Empty<VectorDiskAnnConfigEntry>(), Array.Empty<VectorTierConfigEntry>());

    /// <summary>Encodes the directory + HNSW trailer + IVF trailer and empty DiskANN / tier trailers. (vector-db.md §6.1)</summary>
    public static byte[] Encode(IReadOnlyList<(uint InternedFieldId, string Name)> indexedFields, IReadOnlyList<VectorHnswConfigEntry> hnswConfigs, IReadOnlyList<VectorIvfConfigEntry> ivfConfigs)
        => Encode(indexedFields, hnswConfigs, ivfConfigs, Array.Empty<VectorDiskAnnConfigEntry>(), Array.Empty<VectorTierConfigEntry>());

    /// <summary>Encodes the segment index region: the indexed field directory, the HNSW config trailer, the IVF trailer, the DiskANN trailer, and the storage-tier trailer.</summary>
    public static byte[] Encode(IReadOnlyList<(uint InternedFieldId, string Name)> indexedFields, IReadOnlyList<VectorHnswConfigEntry> hnswConfigs, IReadOnlyList<VectorIvfConfigEntry> ivfConfigs, IReadOnlyList<VectorDiskAnnConfigEntry> diskAnnConfigs, IReadOnlyList<VectorTierConfigEntry> tierConfigs)
    {
        // Null arguments throw before anything is written. The shorter overloads pass empty
        // arrays, so they never trip these checks for the trailer lists.
        ArgumentNullException.ThrowIfNull(indexedFields);
        ArgumentNullException.ThrowIfNull(hnswConfigs);
        ArgumentNullException.ThrowIfNull(ivfConfigs);
        ArgumentNullException.ThrowIfNull(diskAnnConfigs);
        ArgumentNullException.ThrowIfNull(tierConfigs);
        using MemoryStream ms = new MemoryStream();
        // The largest single write is the 8-byte MaxAnnResidentBytes in the tier trailer, so 16
        // bytes is enough. Every writer reuses the buffer from index 0.
        Span<byte> scratch = stackalloc byte[16];
        // The write order must match the decode order in TryDecode. An empty trailer still writes
        // its 4-byte zero count. For example, one field with id 7 named "ab" gives a 12-byte
        // directory (4 count + 4 id + 2 length + 2 name) plus 16 bytes of zero counts, 28 bytes in
        // all.
        WriteFields(ms, indexedFields, scratch);
        WriteHnswTrailer(ms, hnswConfigs, scratch);
        WriteIvfTrailer(ms, ivfConfigs, scratch);
        WriteDiskAnnTrailer(ms, diskAnnConfigs, scratch);
        WriteTierTrailer(ms, tierConfigs, scratch);
        return ms.ToArray();
    }

    /// <summary>Decodes an index region into the directory + HNSW / IVF / DiskANN / tier trailers (empty when absent). (vector-db.md §6.1)</summary>
    public static Result<(ImmutableArray<(uint InternedFieldId, string Name)> Fields, ImmutableArray<VectorHnswConfigEntry> HnswConfigs, ImmutableArray<VectorIvfConfigEntry> IvfConfigs, ImmutableArray<VectorDiskAnnConfigEntry> DiskAnnConfigs, ImmutableArray<VectorTierConfigEntry> TierConfigs)> TryDecode(ReadOnlySpan<byte> region)
    {
        // Returns the decoded directory together with the offset just past its last name.
        Result<(ImmutableArray<(uint, string)>, int)> fieldsResult = TryDecodeFields(region);
        // A failed IsSuccess sets the error. ErrorDecode retypes it into the full five-part result
        // type.
        if (!fieldsResult.IsSuccess(out (ImmutableArray<(uint, string)> Fields, int Offset) fields, out IError? error)) return ErrorDecode(error!);
        // A region that ends exactly after the directory means no trailers at all. If any byte
        // follows, the HNSW trailer is required, and its decoder fails when fewer than 4 bytes
        // remain.
        if (fields.Offset == region.Length) return Result.Success((fields.Fields, ImmutableArray<VectorHnswConfigEntry>.Empty, ImmutableArray<VectorIvfConfigEntry>.Empty, ImmutableArray<VectorDiskAnnConfigEntry>.Empty, ImmutableArray<VectorTierConfigEntry>.Empty));

        // Each trailer decoder starts at the offset returned by the previous one, so a miscount in
        // an earlier trailer shifts everything read after it.
        Result<(ImmutableArray<VectorHnswConfigEntry>, int)> hnswResult = TryDecodeHnswTrailer(region, fields.Offset);
        if (!hnswResult.IsSuccess(out (ImmutableArray<VectorHnswConfigEntry> HnswConfigs, int Offset) hnsw, out error)) return ErrorDecode(error!);
        Result<(ImmutableArray<VectorIvfConfigEntry>, int)> ivfResult = TryDecodeIvfTrailer(region, hnsw.Offset);
        if (!ivfResult.IsSuccess(out (ImmutableArray<VectorIvfConfigEntry> IvfConfigs, int Offset) ivf, out error)) return ErrorDecode(error!);
        Result<(ImmutableArray<VectorDiskAnnConfigEntry>, int)> diskAnnResult = TryDecodeDiskAnnTrailer(region, ivf.Offset);
        if (!diskAnnResult.IsSuccess(out (ImmutableArray<VectorDiskAnnConfigEntry> DiskAnnConfigs, int Offset) diskAnn, out error)) return ErrorDecode(error!);
        // The tier decoder returns no offset because it is last. It checks for trailing bytes
        // itself.
        Result<ImmutableArray<VectorTierConfigEntry>> tierResult = TryDecodeTierTrailer(region, diskAnn.Offset);
        if (!tierResult.IsSuccess(out ImmutableArray<VectorTierConfigEntry> tiers, out error)) return ErrorDecode(error!);
        return Result.Success((fields.Fields, hnsw.HnswConfigs, ivf.IvfConfigs, diskAnn.DiskAnnConfigs, tiers));
    }

    /// <summary>
    /// Wraps an error from any stage, whatever that stage's own result type, into a failure of
    /// TryDecode's result type, so each stage can return early with one call.
    /// </summary>
    private static Result<(ImmutableArray<(uint InternedFieldId, string Name)> Fields, ImmutableArray<VectorHnswConfigEntry> HnswConfigs, ImmutableArray<VectorIvfConfigEntry> IvfConfigs, ImmutableArray<VectorDiskAnnConfigEntry> DiskAnnConfigs, ImmutableArray<VectorTierConfigEntry> TierConfigs)> ErrorDecode(IError error)
        => Result.Error<(ImmutableArray<(uint, string)>, ImmutableArray<VectorHnswConfigEntry>, ImmutableArray<VectorIvfConfigEntry>, ImmutableArray<VectorDiskAnnConfigEntry>, ImmutableArray<VectorTierConfigEntry>)>(error);

    private static void WriteFields(MemoryStream ms, IReadOnlyList<(uint InternedFieldId, string Name)> indexedFields, Span<byte> scratch)
    {
        // The directory is a uint32 entry count, then for each entry a uint32 id, a uint16 name
        // length and the name's UTF-8 bytes, with no terminator or padding.
        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), (uint)indexedFields.Count);
        ms.Write(scratch.Slice(0, 4));
        foreach ((uint internId, string name) in indexedFields)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), internId);
            ms.Write(scratch.Slice(0, 4));
            // The length prefix counts encoded bytes, not characters. For example, "é" encodes to
            // 2 bytes and is written with length 2.
            byte[] bytes = Encoding.UTF8.GetBytes(name);
            BinaryPrimitives.WriteUInt16LittleEndian(scratch.Slice(0, 2), (ushort)bytes.Length);
            ms.Write(scratch.Slice(0, 2));
            ms.Write(bytes);
        }
    }

    /// <summary>
    /// Each HNSW entry is 17 bytes: collection id, M, EfConstruction and EfSearch as 4-byte
    /// little-endian values, then one status byte.
    /// </summary>
    private static void WriteHnswTrailer(MemoryStream ms, IReadOnlyList<VectorHnswConfigEntry> hnswConfigs, Span<byte> scratch)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), (uint)hnswConfigs.Count);
        ms.Write(scratch.Slice(0, 4));
        foreach (VectorHnswConfigEntry config in hnswConfigs)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), config.CollectionId);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.M);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.EfConstruction);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.EfSearch);
            ms.Write(scratch.Slice(0, 4));
            // The status flags are packed into one byte. TryDecodeHnswTrailer splits them back out
            // with VectorHnswConfigEntry.UnpackStatus.
            ms.WriteByte(config.PackStatus());
        }
    }

    /// <summary>
    /// Each IVF entry is 22 bytes: five 4-byte values (id, Nlist, Nprobe, Subspaces, CodebookSize),
    /// then Residual and Ready as one byte each.
    /// </summary>
    private static void WriteIvfTrailer(MemoryStream ms, IReadOnlyList<VectorIvfConfigEntry> ivfConfigs, Span<byte> scratch)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), (uint)ivfConfigs.Count);
        ms.Write(scratch.Slice(0, 4));
        foreach (VectorIvfConfigEntry config in ivfConfigs)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), config.CollectionId);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.Nlist);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.Nprobe);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.Subspaces);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.CodebookSize);
            ms.Write(scratch.Slice(0, 4));
            // Flags are written as exactly 0 or 1. The decoder accepts any nonzero byte as true.
            ms.WriteByte((byte)(config.Residual ? 1 : 0));
            ms.WriteByte((byte)(config.Ready ? 1 : 0));
        }
    }

    /// <summary>
    /// Each DiskANN entry is 25 bytes: id, MaxDegree, Alpha, BeamWidth, Subspaces and CodebookSize
    /// at 4 bytes each, then a Ready byte.
    /// </summary>
    private static void WriteDiskAnnTrailer(MemoryStream ms, IReadOnlyList<VectorDiskAnnConfigEntry> configs, Span<byte> scratch)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), (uint)configs.Count);
        ms.Write(scratch.Slice(0, 4));
        foreach (VectorDiskAnnConfigEntry config in configs)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), config.CollectionId);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.MaxDegree);
            ms.Write(scratch.Slice(0, 4));
            // Alpha is stored as its 4-byte IEEE 754 single-precision bit pattern, and
            // ReadSingleLittleEndian in the decoder reads it back to the same bits.
            BinaryPrimitives.WriteSingleLittleEndian(scratch.Slice(0, 4), config.Alpha);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.BeamWidth);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.Subspaces);
            ms.Write(scratch.Slice(0, 4));
            BinaryPrimitives.WriteInt32LittleEndian(scratch.Slice(0, 4), config.CodebookSize);
            ms.Write(scratch.Slice(0, 4));
            ms.WriteByte((byte)(config.Ready ? 1 : 0));
        }
    }

    /// <summary>
    /// Each tier entry is 14 bytes: a 4-byte id, a Tier byte, an 8-byte MaxAnnResidentBytes and a
    /// WarmupPolicy byte.
    /// </summary>
    private static void WriteTierTrailer(MemoryStream ms, IReadOnlyList<VectorTierConfigEntry> configs, Span<byte> scratch)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), (uint)configs.Count);
        ms.Write(scratch.Slice(0, 4));
        foreach (VectorTierConfigEntry config in configs)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(scratch.Slice(0, 4), config.CollectionId);
            ms.Write(scratch.Slice(0, 4));
            ms.WriteByte(config.Tier);
            // This is the only 8-byte write and sets the scratch size needed.
            BinaryPrimitives.WriteInt64LittleEndian(scratch.Slice(0, 8), config.MaxAnnResidentBytes);
            ms.Write(scratch.Slice(0, 8));
            ms.WriteByte(config.WarmupPolicy);
        }
    }

    private static Result<(ImmutableArray<(uint InternedFieldId, string Name)> Fields, int Offset)> TryDecodeFields(ReadOnlySpan<byte> region)
    {
        // An empty region, or one shorter than the 4-byte count, fails here. Unlike the later
        // trailers, the directory count is never optional.
        if (region.Length < 4) return Result.Error<(ImmutableArray<(uint, string)>, int)>(VectorErrors.Format("Index region truncated."));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(0, 4));
        int offset = 4;
        // BoundedCapacity caps the preallocation by the bytes left divided by the smallest entry
        // size (6 bytes: id plus length, with an empty name). A corrupt count of 4,000,000,000
        // with 60 bytes left therefore reserves 10 slots, and the loop then fails on truncation
        // instead of allocating for the full count.
        ImmutableArray<(uint, string)>.Builder builder = ImmutableArray.CreateBuilder<(uint, string)>(BoundedCapacity(count, region.Length - offset, 4 + 2));
        for (uint i = 0; i < count; i++)
        {
            // The fixed 6-byte part is checked before the two reads below, so they cannot run past
            // the span.
            if (offset + 4 + 2 > region.Length) return Result.Error<(ImmutableArray<(uint, string)>, int)>(VectorErrors.Format($"Index entry {i} truncated."));
            uint internId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            ushort nameLength = BinaryPrimitives.ReadUInt16LittleEndian(region.Slice(offset, 2));
            offset += 2;
            // The name is checked separately because its length is only known after the prefix has
            // been read. At most 65535, it cannot overflow offset.
            if (offset + nameLength > region.Length) return Result.Error<(ImmutableArray<(uint, string)>, int)>(VectorErrors.Format($"Index entry {i} name truncated."));
            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of failing, so a
            // corrupt name still decodes.
            string name = Encoding.UTF8.GetString(region.Slice(offset, nameLength));
            offset += nameLength;
            builder.Add((internId, name));
        }

        // The offset returned here is where TryDecode starts the HNSW trailer.
        return Result.Success((builder.ToImmutable(), offset));
    }

    private static Result<(ImmutableArray<VectorHnswConfigEntry> HnswConfigs, int Offset)> TryDecodeHnswTrailer(ReadOnlySpan<byte> region, int offset)
    {
        // There is no early empty return here as in the later trailers. TryDecode only calls this
        // when bytes remain after the directory, so a partial count is corruption.
        if (offset + 4 > region.Length) return Result.Error<(ImmutableArray<VectorHnswConfigEntry>, int)>(VectorErrors.Format("Index region truncated at HNSW config count."));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        // HNSW entries have a fixed size of 17 bytes, so the capacity bound is exact rather than a
        // minimum.
        ImmutableArray<VectorHnswConfigEntry>.Builder builder = ImmutableArray.CreateBuilder<VectorHnswConfigEntry>(BoundedCapacity(count, region.Length - offset, 4 + 4 + 4 + 4 + 1));
        for (uint i = 0; i < count; i++)
        {
            // The whole 17-byte entry is bounds-checked once, so the five reads that follow need
            // no further checks.
            if (offset + 4 + 4 + 4 + 4 + 1 > region.Length) return Result.Error<(ImmutableArray<VectorHnswConfigEntry>, int)>(VectorErrors.Format($"HNSW config {i} truncated."));
            uint internId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int m = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int efConstruction = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int efSearch = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            (bool Ready, bool ExtendCandidates, bool ExtendPrune, bool KeepPruned) status = VectorHnswConfigEntry.UnpackStatus(region[offset]);
            offset += 1;
            builder.Add(new VectorHnswConfigEntry(internId, m, efConstruction, efSearch, status.Ready, status.ExtendCandidates, status.ExtendPrune, status.KeepPruned));
        }

        return Result.Success((builder.ToImmutable(), offset));
    }

    private static Result<(ImmutableArray<VectorIvfConfigEntry> IvfConfigs, int Offset)> TryDecodeIvfTrailer(ReadOnlySpan<byte> region, int offset)
    {
        // Hitting the end here returns the same offset, so the DiskANN and tier decoders also see
        // the end and return empty.
        if (offset == region.Length)
        {
            return Result.Success((ImmutableArray<VectorIvfConfigEntry>.Empty, offset));
        }

        if (offset + 4 > region.Length) return Result.Error<(ImmutableArray<VectorIvfConfigEntry>, int)>(VectorErrors.Format("Index region truncated at IVF config count."));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        // The 22-byte entry size must match WriteIvfTrailer, or every later entry and trailer
        // misaligns.
        ImmutableArray<VectorIvfConfigEntry>.Builder builder = ImmutableArray.CreateBuilder<VectorIvfConfigEntry>(BoundedCapacity(count, region.Length - offset, 4 + 4 + 4 + 4 + 4 + 1 + 1));
        for (uint i = 0; i < count; i++)
        {
            if (offset + 4 + 4 + 4 + 4 + 4 + 1 + 1 > region.Length) return Result.Error<(ImmutableArray<VectorIvfConfigEntry>, int)>(VectorErrors.Format($"IVF config {i} truncated."));
            uint internId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int nlist = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int nprobe = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int subspaces = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int codebookSize = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            // Any nonzero byte counts as true, so a stored 2 decodes as true and re-encodes as 1.
            bool residual = region[offset] != 0;
            offset += 1;
            bool ready = region[offset] != 0;
            offset += 1;
            builder.Add(new VectorIvfConfigEntry(internId, nlist, nprobe, subspaces, codebookSize, residual, ready));
        }

        return Result.Success((builder.ToImmutable(), offset));
    }

    private static Result<(ImmutableArray<VectorDiskAnnConfigEntry> DiskAnnConfigs, int Offset)> TryDecodeDiskAnnTrailer(ReadOnlySpan<byte> region, int offset)
    {
        // The region may end after the IVF trailer. DiskANN and tier then both decode as empty.
        if (offset == region.Length)
        {
            return Result.Success((ImmutableArray<VectorDiskAnnConfigEntry>.Empty, offset));
        }

        if (offset + 4 > region.Length) return Result.Error<(ImmutableArray<VectorDiskAnnConfigEntry>, int)>(VectorErrors.Format("Index region truncated at DiskANN config count."));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        // The 25-byte entry size must match WriteDiskAnnTrailer.
        ImmutableArray<VectorDiskAnnConfigEntry>.Builder builder = ImmutableArray.CreateBuilder<VectorDiskAnnConfigEntry>(BoundedCapacity(count, region.Length - offset, 4 + 4 + 4 + 4 + 4 + 4 + 1));
        for (uint i = 0; i < count; i++)
        {
            if (offset + 4 + 4 + 4 + 4 + 4 + 4 + 1 > region.Length) return Result.Error<(ImmutableArray<VectorDiskAnnConfigEntry>, int)>(VectorErrors.Format($"DiskANN config {i} truncated."));
            uint internId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int maxDegree = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            // Alpha needs no range check here. Whatever float bits were stored are returned
            // unchanged.
            float alpha = BinaryPrimitives.ReadSingleLittleEndian(region.Slice(offset, 4));
            offset += 4;
            int beamWidth = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int subspaces = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            int codebookSize = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            bool ready = region[offset] != 0;
            offset += 1;
            builder.Add(new VectorDiskAnnConfigEntry(internId, maxDegree, alpha, beamWidth, subspaces, codebookSize, ready));
        }

        return Result.Success((builder.ToImmutable(), offset));
    }

    private static Result<ImmutableArray<VectorTierConfigEntry>> TryDecodeTierTrailer(ReadOnlySpan<byte> region, int offset)
    {
        // A region that stops after the DiskANN trailer skips the trailing-byte check below,
        // because its end has been reached exactly.
        if (offset == region.Length)
        {
            return Result.Success(ImmutableArray<VectorTierConfigEntry>.Empty);
        }
        if (offset + 4 > region.Length) return Result.Error<ImmutableArray<VectorTierConfigEntry>>(VectorErrors.Format("Index region truncated at tier config count."));
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        ImmutableArray<VectorTierConfigEntry>.Builder builder = ImmutableArray.CreateBuilder<VectorTierConfigEntry>(BoundedCapacity(count, region.Length - offset, 4 + 1 + 8 + 1));
        for (uint i = 0; i < count; i++)
        {
            // The 14-byte entry size must match WriteTierTrailer.
            if (offset + 4 + 1 + 8 + 1 > region.Length) return Result.Error<ImmutableArray<VectorTierConfigEntry>>(VectorErrors.Format($"Tier config {i} truncated."));
            uint internId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            byte tier = region[offset];
            offset += 1;
            long maxAnn = BinaryPrimitives.ReadInt64LittleEndian(region.Slice(offset, 8));
            offset += 8;
            byte warmup = region[offset];
            offset += 1;
            builder.Add(new VectorTierConfigEntry(internId, tier, maxAnn, warmup));
        }
        // Only the last trailer enforces that the region ends exactly. For example, one extra byte
        // after the final tier entry fails with "Index region has 1 trailing byte(s).", and such a
        // region is rejected as a whole.
        if (offset != region.Length) return Result.Error<ImmutableArray<VectorTierConfigEntry>>(VectorErrors.Format($"Index region has {region.Length - offset} trailing byte(s)."));
        return Result.Success(builder.ToImmutable());
    }

    /// <summary>
    /// Math.Max turns a negative remainder into 0 and the division floors. With count 3, 100 bytes
    /// left and 17-byte entries, min(3, 5) gives 3. The result never exceeds remaining /
    /// minEntrySize, so the cast to int cannot overflow.
    /// </summary>
    private static int BoundedCapacity(uint count, int remaining, int minEntrySize)
        => (int)Math.Min(count, (uint)(Math.Max(remaining, 0) / minEntrySize));
}
