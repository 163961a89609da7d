/*
 * Defines the fixed 512-byte snapshot preamble and the region table it carries. WriteV1 zeroes the
 * first 512 bytes of a buffer, then stamps the magic, the revision, the header length and sixteen
 * little-endian u64 fields at offsets 16 through 143. TryParse reads this back in two stages.
 * TryParsePreamble checks the length, magic, revision window and header length. Only if that
 * passes does TryParseRegions read the same sixteen fields, require each region's offset and
 * length to be both zero or both non-zero, and build the header value. The Has*Region properties
 * derive presence from those pairs.
 */
using System;
using System.Buffers.Binary;
using Robotico.Result;

namespace BelvoNia.Format;

/// <summary>
/// Fixed 512-byte preamble for BelvoNia snapshots (<see cref="MagicAscii"/> + revision).
/// </summary>
public readonly struct VectorFileHeader
{
    /// <summary>
    /// These nine ASCII bytes are compared with the first 9 bytes of the source. Byte 9 is left
    /// zero by WriteV1 and is never checked; the revision starts at byte 10.
    /// </summary>
    public const string MagicAscii = "MISHVECT1";

    public const int ByteLength = 512;

    /// <summary>
    /// TryParsePreamble accepts revisions 1 through 2 inclusive. Raising CurrentFormatRevision
    /// widens that window and also changes the revision WriteV1 stamps.
    /// </summary>
    public const ushort MinSupportedFormatRevision = 1;

    public const ushort CurrentFormatRevision = 2;

    private static readonly byte[] MagicBytes = System.Text.Encoding.ASCII.GetBytes(MagicAscii);

    /// <summary>
    /// Stores the values as given without checking them. Only TryParse enforces the offset/length
    /// pairing, so a header built here directly can hold a region with only one half set.
    /// </summary>
    public VectorFileHeader(
        ushort formatRevision,
        ulong catalogRegionOffset,
        ulong catalogRegionByteLength,
        ulong pointRegionOffset,
        ulong pointRegionByteLength,
        ulong payloadRegionOffset,
        ulong payloadRegionByteLength,
        ulong indexRegionOffset,
        ulong indexRegionByteLength,
        ulong collectionCount,
        ulong pointCount,
        ulong sparseRegionOffset = 0,
        ulong sparseRegionByteLength = 0,
        ulong tenantRegionOffset = 0,
        ulong tenantRegionByteLength = 0,
        ulong ttlRegionOffset = 0,
        ulong ttlRegionByteLength = 0)
    {
        FormatRevision = formatRevision;
        CatalogRegionOffset = catalogRegionOffset;
        CatalogRegionByteLength = catalogRegionByteLength;
        PointRegionOffset = pointRegionOffset;
        PointRegionByteLength = pointRegionByteLength;
        PayloadRegionOffset = payloadRegionOffset;
        PayloadRegionByteLength = payloadRegionByteLength;
        IndexRegionOffset = indexRegionOffset;
        IndexRegionByteLength = indexRegionByteLength;
        CollectionCount = collectionCount;
        PointCount = pointCount;
        SparseRegionOffset = sparseRegionOffset;
        SparseRegionByteLength = sparseRegionByteLength;
        TenantRegionOffset = tenantRegionOffset;
        TenantRegionByteLength = tenantRegionByteLength;
        TtlRegionOffset = ttlRegionOffset;
        TtlRegionByteLength = ttlRegionByteLength;
    }

    public ushort FormatRevision { get; }

    public ulong CatalogRegionOffset { get; }

    public ulong CatalogRegionByteLength { get; }

    public ulong PointRegionOffset { get; }

    public ulong PointRegionByteLength { get; }

    public ulong PayloadRegionOffset { get; }

    public ulong PayloadRegionByteLength { get; }

    public ulong IndexRegionOffset { get; }

    public ulong IndexRegionByteLength { get; }

    public ulong CollectionCount { get; }

    public ulong PointCount { get; }

    public ulong SparseRegionOffset { get; }

    public ulong SparseRegionByteLength { get; }

    public ulong TenantRegionOffset { get; }

    public ulong TenantRegionByteLength { get; }

    public ulong TtlRegionOffset { get; }

    public ulong TtlRegionByteLength { get; }

    /// <summary>
    /// A region counts as present if either half is non-zero. In a parsed header both halves agree,
    /// so checking either one gives the same answer.
    /// </summary>
    public bool HasCatalogRegion => CatalogRegionOffset != 0 || CatalogRegionByteLength != 0;

    public bool HasPointRegion => PointRegionOffset != 0 || PointRegionByteLength != 0;

    public bool HasPayloadRegion => PayloadRegionOffset != 0 || PayloadRegionByteLength != 0;

    public bool HasIndexRegion => IndexRegionOffset != 0 || IndexRegionByteLength != 0;

    public bool HasSparseRegion => SparseRegionOffset != 0 || SparseRegionByteLength != 0;

    public bool HasTenantRegion => TenantRegionOffset != 0 || TenantRegionByteLength != 0;

    public bool HasTtlRegion => TtlRegionOffset != 0 || TtlRegionByteLength != 0;

    /// <summary>
    /// Each argument is written at a fixed offset. The optional regions default to zero, which the
    /// parser reads as an absent region.
    /// </summary>
    public static void WriteV1(
        Span<byte> destination,
        ulong catalogRegionOffset,
        ulong catalogRegionByteLength,
        ulong pointRegionOffset,
        ulong pointRegionByteLength,
        ulong collectionCount,
        ulong pointCount,
        ulong payloadRegionOffset = 0,
        ulong payloadRegionByteLength = 0,
        ulong indexRegionOffset = 0,
        ulong indexRegionByteLength = 0,
        ulong sparseRegionOffset = 0,
        ulong sparseRegionByteLength = 0,
        ulong tenantRegionOffset = 0,
        ulong tenantRegionByteLength = 0,
        ulong ttlRegionOffset = 0,
        ulong ttlRegionByteLength = 0)
    {
        if (destination.Length < ByteLength)
        {
            throw new ArgumentException("Destination must be at least 512 bytes.", nameof(destination));
        }

        // Clearing all 512 bytes first keeps the unused tail (bytes 144–511) and the gap at byte 9
        // zero, so old buffer contents never end up in the header.
        destination[..ByteLength].Clear();
        MagicBytes.CopyTo(destination);
        // Stamps CurrentFormatRevision, the newest revision TryParsePreamble accepts.
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(10, 2), CurrentFormatRevision);
        // Records the header length so readers can confirm it; TryParsePreamble rejects any value
        // other than 512.
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(12, 4), ByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(16, 8), catalogRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(24, 8), catalogRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(32, 8), pointRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(40, 8), pointRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(48, 8), payloadRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(56, 8), payloadRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(64, 8), indexRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(72, 8), indexRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(80, 8), collectionCount);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(88, 8), pointCount);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(96, 8), sparseRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(104, 8), sparseRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(112, 8), tenantRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(120, 8), tenantRegionByteLength);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(128, 8), ttlRegionOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(136, 8), ttlRegionByteLength);
    }

    public static Result<VectorFileHeader> TryParse(ReadOnlySpan<byte> source)
    {
        // The preamble is checked before any region field is read. A short or foreign buffer
        // therefore never reaches the Slice calls in TryParseRegions, which need at least 144
        // bytes.
        Result preamble = TryParsePreamble(source);
        if (preamble.IsError(out var preambleError))
        {
            return Result.Error<VectorFileHeader>(preambleError);
        }

        return TryParseRegions(source);
    }

    private static Result TryParsePreamble(ReadOnlySpan<byte> source)
    {
        // Requires the full 512 bytes, even though the fields stop at byte 143.
        if (source.Length < ByteLength)
        {
            return Result.Error(VectorErrors.Format("Vector header truncated. Hint: file must be at least 512 bytes."));
        }

        if (!source[..9].SequenceEqual(MagicBytes))
        {
            return Result.Error(VectorErrors.Format("Vector magic mismatch (expected MISHVECT1). Hint: wrong file type or corrupt header."));
        }

        ushort revision = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(10, 2));
        // For example, revision 0 or 3 fails here, while 1 and 2 pass.
        if (revision < MinSupportedFormatRevision || revision > CurrentFormatRevision)
        {
            return Result.Error(VectorErrors.Format(
                $"Unsupported vector format_revision {revision}. Hint: compatibility window is {MinSupportedFormatRevision}–{CurrentFormatRevision}."));
        }

        uint headerBytes = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(12, 4));
        if (headerBytes != ByteLength)
        {
            return Result.Error(VectorErrors.Format(
                $"Unexpected vector header_byte_length {headerBytes}. Hint: expected {ByteLength}."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Relies on TryParsePreamble having already confirmed the length. It reads the region table,
    /// validates the pairs, then reads the revision again from bytes 10–11 for the returned value.
    /// </summary>
    private static Result<VectorFileHeader> TryParseRegions(ReadOnlySpan<byte> source)
    {
        ulong catalogOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(16, 8));
        ulong catalogLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(24, 8));
        ulong pointOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(32, 8));
        ulong pointLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(40, 8));
        ulong payloadOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(48, 8));
        ulong payloadLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(56, 8));
        ulong indexOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(64, 8));
        ulong indexLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(72, 8));
        // The two counts are returned as stored; this method does not compare them with the
        // catalog or point regions.
        ulong collections = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(80, 8));
        ulong points = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(88, 8));
        ulong sparseOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(96, 8));
        ulong sparseLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(104, 8));
        ulong tenantOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(112, 8));
        ulong tenantLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(120, 8));
        ulong ttlOffset = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(128, 8));
        ulong ttlLength = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(136, 8));

        // Pairs are checked in this order and only the first bad one is reported. For example,
        // catalog offset 512 with length 0 fails as the Catalog region even if later pairs are
        // also bad.
        Result pairs = TryValidateRegionPairs(
            (catalogOffset, catalogLength, "Catalog"),
            (pointOffset, pointLength, "Point"),
            (payloadOffset, payloadLength, "Payload"),
            (indexOffset, indexLength, "Index"),
            (sparseOffset, sparseLength, "Sparse"),
            (tenantOffset, tenantLength, "Tenant"),
            (ttlOffset, ttlLength, "Ttl"));
        if (pairs.IsError(out var pairError))
        {
            return Result.Error<VectorFileHeader>(pairError);
        }

        ushort revision = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(10, 2));
        return Result.Success(new VectorFileHeader(
            revision,
            catalogOffset,
            catalogLength,
            pointOffset,
            pointLength,
            payloadOffset,
            payloadLength,
            indexOffset,
            indexLength,
            collections,
            points,
            sparseOffset,
            sparseLength,
            tenantOffset,
            tenantLength,
            ttlOffset,
            ttlLength));
    }

    private static Result TryValidateRegionPairs(params (ulong Offset, ulong Length, string Name)[] regions)
    {
        foreach ((ulong offset, ulong length, string name) in regions)
        {
            if (!RegionAbsentOrPresent(offset, length))
            {
                return Result.Error(VectorErrors.Format($"{name} region offset/length must both be zero or both non-zero."));
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Accepts (0,0) as absent and any pair with both halves non-zero as present; (512,0) and
    /// (0,64) both fail.
    /// </summary>
    private static bool RegionAbsentOrPresent(ulong offset, ulong length) =>
        (offset == 0 && length == 0) || (offset != 0 && length != 0);
}
