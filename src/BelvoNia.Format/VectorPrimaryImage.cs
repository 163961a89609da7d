/*
 * Builds and reads one byte image: a fixed header, then a catalog region, a point region and up to
 * five optional regions (payload, index, sparse, tenant, ttl). Encoding first checks that points
 * agree with the catalog, then asks each region codec for its bytes and lays the regions end to
 * end after the header. It then writes the header with every offset, length and count, and copies
 * the regions in. Decoding reverses this, stopping at the first error: it parses the header,
 * slices and decodes catalog and points, checks the header counts and cross-references, decodes
 * each optional region the header marks present, and gathers everything into a Snapshot. Null
 * arguments and an image longer than int.MaxValue throw; other failures come back as error
 * Results.
 */
using System.Collections.Immutable;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format;

/// <summary>Composes and parses the primary-region blob (fixed header, catalog, point and optional side regions).</summary>
public static class VectorPrimaryImage
{
    /// <summary>
    /// Shortest form, with only catalog and points, so the image carries no optional region. Each
    /// overload below fills its missing trailing lists with empty arrays and forwards to a longer
    /// overload, ending at the thirteen-list form that does the work.
    /// </summary>
    public static Result<byte[]> TryEncode(
        IReadOnlyList<VectorCatalogEntry> collections,
        IReadOnlyList<VectorPointRecord> points) =>
        TryEncode(
            collections,
            points,
            Array.Empty<VectorPayloadSchemaEntry>(),
            Array.Empty<VectorPayloadRecord>(),
            Array.Empty<(uint, string)>(),
            Array.Empty<VectorHnswConfigEntry>());

    /// <summary>
    /// Adds payload schema, payloads and indexed fields, and forwards with no HNSW configs.
    /// </summary>
    public static Result<byte[]> TryEncode(
        IReadOnlyList<VectorCatalogEntry> collections,
        IReadOnlyList<VectorPointRecord> points,
        IReadOnlyList<VectorPayloadSchemaEntry> payloadSchema,
        IReadOnlyList<VectorPayloadRecord> payloads,
        IReadOnlyList<(uint FieldIndex, string FieldName)> indexedFields) =>
        TryEncode(collections, points, payloadSchema, payloads, indexedFields, Array.Empty<VectorHnswConfigEntry>());

    /// <summary>
    /// Forwards with no IVF configs.
    /// </summary>
    public static Result<byte[]> TryEncode(
        IReadOnlyList<VectorCatalogEntry> collections,
        IReadOnlyList<VectorPointRecord> points,
        IReadOnlyList<VectorPayloadSchemaEntry> payloadSchema,
        IReadOnlyList<VectorPayloadRecord> payloads,
        IReadOnlyList<(uint FieldIndex, string FieldName)> indexedFields,
        IReadOnlyList<VectorHnswConfigEntry> hnswConfigs) =>
        TryEncode(collections, points, payloadSchema, payloads, indexedFields, hnswConfigs, Array.Empty<VectorIvfConfigEntry>());

    /// <summary>
    /// Forwards with no sparse points.
    /// </summary>
    public static Result<byte[]> TryEncode(
        IReadOnlyList<VectorCatalogEntry> collections,
        IReadOnlyList<VectorPointRecord> points,
        IReadOnlyList<VectorPayloadSchemaEntry> payloadSchema,
        IReadOnlyList<VectorPayloadRecord> payloads,
        IReadOnlyList<(uint FieldIndex, string FieldName)> indexedFields,
        IReadOnlyList<VectorHnswConfigEntry> hnswConfigs,
        IReadOnlyList<VectorIvfConfigEntry> ivfConfigs) =>
        TryEncode(collections, points, payloadSchema, payloads, indexedFields, hnswConfigs, ivfConfigs, Array.Empty<VectorSparsePointRecord>());

    /// <summary>
    /// Skips the ten-list overload and goes straight to the twelve-list form, passing empty
    /// tenants, tenant bindings, DiskAnn and tier configs. The result matches chaining through each
    /// step.
    /// </summary>
    public static Result<byte[]> TryEncode(
        IReadOnlyList<VectorCatalogEntry> collections,
        IReadOnlyList<VectorPointRecord> points,
        IReadOnlyList<VectorPayloadSchemaEntry> payloadSchema,
        IReadOnlyList<VectorPayloadRecord> payloads,
        IReadOnlyList<(uint FieldIndex, string FieldName)> indexedFields,
        IReadOnlyList<VectorHnswConfigEntry> hnswConfigs,
        IReadOnlyList<VectorIvfConfigEntry> ivfConfigs,
        IReadOnlyList<VectorSparsePointRecord> sparsePoints) =>
        TryEncode(
            collections,
            points,
            payloadSchema,
            payloads,
            indexedFields,
            hnswConfigs,
            ivfConfigs,
            sparsePoints,
            Array.Empty<VectorTenantEntry>(),
            Array.Empty<(uint, uint)>(),
            Array.Empty<VectorDiskAnnConfigEntry>(),
            Array.Empty<VectorTierConfigEntry>());

    /// <summary>
    /// Forwards with empty DiskAnn and tier configs.
    /// </summary>
    public static Result<byte[]> TryEncode(
        IReadOnlyList<VectorCatalogEntry> collections,
        IReadOnlyList<VectorPointRecord> points,
        IReadOnlyList<VectorPayloadSchemaEntry> payloadSchema,
        IReadOnlyList<VectorPayloadRecord> payloads,
        IReadOnlyList<(uint FieldIndex, string FieldName)> indexedFields,
        IReadOnlyList<VectorHnswConfigEntry> hnswConfigs,
        IReadOnlyList<VectorIvfConfigEntry> ivfConfigs,
        IReadOnlyList<VectorSparsePointRecord> sparsePoints,
        IReadOnlyList<VectorTenantEntry> tenants,
        IReadOnlyList<(uint TenantId, uint CollectionId)> tenantBindings) =>
        TryEncode(
            collections,
            points,
            payloadSchema,
            payloads,
            indexedFields,
            hnswConfigs,
            ivfConfigs,
            sparsePoints,
            tenants,
            tenantBindings,
            Array.Empty<VectorDiskAnnConfigEntry>(),
            Array.Empty<VectorTierConfigEntry>());

    /// <summary>
    /// Forwards with no TTL entries, reaching the full overload.
    /// </summary>
    public static Result<byte[]> TryEncode(
        IReadOnlyList<VectorCatalogEntry> collections,
        IReadOnlyList<VectorPointRecord> points,
        IReadOnlyList<VectorPayloadSchemaEntry> payloadSchema,
        IReadOnlyList<VectorPayloadRecord> payloads,
        IReadOnlyList<(uint FieldIndex, string FieldName)> indexedFields,
        IReadOnlyList<VectorHnswConfigEntry> hnswConfigs,
        IReadOnlyList<VectorIvfConfigEntry> ivfConfigs,
        IReadOnlyList<VectorSparsePointRecord> sparsePoints,
        IReadOnlyList<VectorTenantEntry> tenants,
        IReadOnlyList<(uint TenantId, uint CollectionId)> tenantBindings,
        IReadOnlyList<VectorDiskAnnConfigEntry> diskAnnConfigs,
        IReadOnlyList<VectorTierConfigEntry> tierConfigs) =>
        TryEncode(
            collections,
            points,
            payloadSchema,
            payloads,
            indexedFields,
            hnswConfigs,
            ivfConfigs,
            sparsePoints,
            tenants,
            tenantBindings,
            diskAnnConfigs,
            tierConfigs,
            Array.Empty<VectorTtlEntry>());

    /// <summary>
    /// Full encoder. All thirteen lists must be non-null but may be empty, and an empty input means
    /// its region is left out of the image. Catalog and points are checked against each other
    /// before any region is encoded, so a bad point reference returns an error Result and no bytes
    /// are built.
    /// </summary>
    public static Result<byte[]> TryEncode(
        IReadOnlyList<VectorCatalogEntry> collections,
        IReadOnlyList<VectorPointRecord> points,
        IReadOnlyList<VectorPayloadSchemaEntry> payloadSchema,
        IReadOnlyList<VectorPayloadRecord> payloads,
        IReadOnlyList<(uint FieldIndex, string FieldName)> indexedFields,
        IReadOnlyList<VectorHnswConfigEntry> hnswConfigs,
        IReadOnlyList<VectorIvfConfigEntry> ivfConfigs,
        IReadOnlyList<VectorSparsePointRecord> sparsePoints,
        IReadOnlyList<VectorTenantEntry> tenants,
        IReadOnlyList<(uint TenantId, uint CollectionId)> tenantBindings,
        IReadOnlyList<VectorDiskAnnConfigEntry> diskAnnConfigs,
        IReadOnlyList<VectorTierConfigEntry> tierConfigs,
        IReadOnlyList<VectorTtlEntry> ttlEntries)
    {
        // Null lists throw ArgumentNullException instead of producing an error Result; passing an
        // empty list is the way to omit a region.
        ArgumentNullException.ThrowIfNull(collections);
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(payloadSchema);
        ArgumentNullException.ThrowIfNull(payloads);
        ArgumentNullException.ThrowIfNull(indexedFields);
        ArgumentNullException.ThrowIfNull(hnswConfigs);
        ArgumentNullException.ThrowIfNull(ivfConfigs);
        ArgumentNullException.ThrowIfNull(sparsePoints);
        ArgumentNullException.ThrowIfNull(tenants);
        ArgumentNullException.ThrowIfNull(tenantBindings);
        ArgumentNullException.ThrowIfNull(diskAnnConfigs);
        ArgumentNullException.ThrowIfNull(tierConfigs);
        ArgumentNullException.ThrowIfNull(ttlEntries);

        // Every point must name an existing collection position and match its dimension count. The
        // same rule runs again in TryDecode, so an image written here passes that check on read.
        Result validate = TryValidateCrossRefs(collections, points);
        if (validate.IsError(out IError? validateError))
        {
            return Result.Error<byte[]>(validateError!);
        }

        // Catalog and point regions are always encoded, even for empty input, and always get a
        // place in the layout.
        byte[] catalogBytes = VectorCatalogCodec.Encode(collections);
        byte[] pointBytes = VectorPointRegionCodec.Encode(points);
        // An optional region is encoded only when at least one of its inputs is non-empty.
        // Otherwise it stays a zero-length array, which LayoutRegions treats as absent and gives
        // offset 0.
        byte[] payloadBytes = payloadSchema.Count > 0 || payloads.Count > 0
            ? VectorPayloadRegionCodec.Encode(payloadSchema, payloads)
            : Array.Empty<byte>();
        // One index region carries five lists: indexed fields plus HNSW, IVF, DiskAnn and tier
        // configs. Any one of them being non-empty forces the whole region to be written.
        byte[] indexBytes = indexedFields.Count > 0 || hnswConfigs.Count > 0 || ivfConfigs.Count > 0
                            || diskAnnConfigs.Count > 0 || tierConfigs.Count > 0
            ? VectorIndexRegionCodec.Encode(indexedFields, hnswConfigs, ivfConfigs, diskAnnConfigs, tierConfigs)
            : Array.Empty<byte>();
        byte[] sparseBytes = sparsePoints.Count > 0
            ? VectorSparseRegionCodec.Encode(sparsePoints)
            : Array.Empty<byte>();
        // Tenants and bindings share one region, and bindings alone are enough to write it.
        byte[] tenantBytes = tenants.Count > 0 || tenantBindings.Count > 0
            ? VectorTenantRegionCodec.Encode(tenants, tenantBindings)
            : Array.Empty<byte>();
        byte[] ttlBytes = ttlEntries.Count > 0
            ? VectorTtlRegionCodec.Encode(ttlEntries)
            : Array.Empty<byte>();

        // The counts go into the header so that TryDecode can compare them with what the catalog
        // and point regions decode to.
        byte[] image = ComposeImage(
            collections.Count,
            points.Count,
            catalogBytes,
            pointBytes,
            payloadBytes,
            indexBytes,
            sparseBytes,
            tenantBytes,
            ttlBytes);
        return Result.Success(image);
    }

    /// <summary>
    /// Sizes the image from the computed layout, allocates it once and fills the header and regions
    /// in place. The checked cast throws OverflowException when the total exceeds int.MaxValue.
    /// That bound also keeps the later (int) casts of offsets inside the image from truncating.
    /// </summary>
    private static byte[] ComposeImage(
        int collectionCount,
        int pointCount,
        byte[] catalogBytes,
        byte[] pointBytes,
        byte[] payloadBytes,
        byte[] indexBytes,
        byte[] sparseBytes,
        byte[] tenantBytes,
        byte[] ttlBytes)
    {
        RegionLayout layout = LayoutRegions(
            catalogBytes,
            pointBytes,
            payloadBytes,
            indexBytes,
            sparseBytes,
            tenantBytes,
            ttlBytes);
        byte[] image = new byte[checked((int)layout.TotalLength)];
        WriteHeaderAndRegions(image, collectionCount, pointCount, layout, catalogBytes, pointBytes, payloadBytes, indexBytes, sparseBytes, tenantBytes, ttlBytes);
        return image;
    }

    /// <summary>
    /// Places regions back to back after the fixed header in this order: catalog, point, payload,
    /// index, sparse, tenant, ttl. A present optional region starts where the previous present one
    /// ends. An absent one is recorded as offset 0, length 0 and does not advance the running
    /// position. Example with header length H, catalog 40 bytes, points 100, no payload, index 20
    /// and nothing else: point at H+40, payload 0/0, index at H+140, sparse, tenant and ttl 0/0,
    /// total H+160.
    /// </summary>
    private static RegionLayout LayoutRegions(
        byte[] catalogBytes,
        byte[] pointBytes,
        byte[] payloadBytes,
        byte[] indexBytes,
        byte[] sparseBytes,
        byte[] tenantBytes,
        byte[] ttlBytes)
    {
        // The catalog sits directly after the header, and the point region directly after the
        // catalog, whatever their lengths.
        const ulong catalogOffset = VectorFileHeader.ByteLength;
        ulong catalogLength = (ulong)catalogBytes.Length;
        ulong pointOffset = catalogOffset + catalogLength;
        ulong pointLength = (ulong)pointBytes.Length;
        // Offset 0 marks an absent optional region. On decode, TrySlice treats offset 0 with
        // length 0 as an empty slice.
        ulong payloadOffset = payloadBytes.Length == 0 ? 0UL : pointOffset + pointLength;
        ulong payloadLength = (ulong)payloadBytes.Length;
        // The index region starts after the payload if there is one, otherwise straight after the
        // points.
        ulong indexBaseOffset = payloadBytes.Length == 0 ? pointOffset + pointLength : payloadOffset + payloadLength;
        ulong indexOffset = indexBytes.Length == 0 ? 0UL : indexBaseOffset;
        ulong indexLength = (ulong)indexBytes.Length;
        // Each BaseOffset value is the running end of the image so far. It moves past a region
        // only when that region has bytes, so gaps never appear between present regions.
        ulong sparseBaseOffset = indexBytes.Length == 0 ? indexBaseOffset : indexOffset + indexLength;
        ulong sparseOffset = sparseBytes.Length == 0 ? 0UL : sparseBaseOffset;
        ulong sparseLength = (ulong)sparseBytes.Length;
        ulong tenantBaseOffset = sparseBytes.Length == 0 ? sparseBaseOffset : sparseOffset + sparseLength;
        ulong tenantOffset = tenantBytes.Length == 0 ? 0UL : tenantBaseOffset;
        ulong tenantLength = (ulong)tenantBytes.Length;
        ulong ttlBaseOffset = tenantBytes.Length == 0 ? tenantBaseOffset : tenantOffset + tenantLength;
        ulong ttlOffset = ttlBytes.Length == 0 ? 0UL : ttlBaseOffset;
        ulong ttlLength = (ulong)ttlBytes.Length;
        // With no ttl region, the total is the running position after the last present region;
        // nothing is padded.
        ulong totalLength = ttlBytes.Length == 0 ? ttlBaseOffset : ttlOffset + ttlLength;

        return new RegionLayout(
            catalogOffset,
            catalogLength,
            pointOffset,
            pointLength,
            payloadOffset,
            payloadLength,
            indexOffset,
            indexLength,
            sparseOffset,
            sparseLength,
            tenantOffset,
            tenantLength,
            ttlOffset,
            ttlLength,
            totalLength);
    }

    /// <summary>
    /// Writes the header into the leading ByteLength bytes, then copies each region to its laid-out
    /// offset. Absent optional regions have nothing to copy and are passed over.
    /// </summary>
    private static void WriteHeaderAndRegions(
        byte[] image,
        int collectionCount,
        int pointCount,
        RegionLayout layout,
        byte[] catalogBytes,
        byte[] pointBytes,
        byte[] payloadBytes,
        byte[] indexBytes,
        byte[] sparseBytes,
        byte[] tenantBytes,
        byte[] ttlBytes)
    {
        // The header receives the counts widened to ulong. Core offsets and lengths are always
        // real values; optional ones may be 0/0.
        VectorFileHeader.WriteV1(
            image.AsSpan(0, VectorFileHeader.ByteLength),
            layout.CatalogOffset,
            layout.CatalogLength,
            layout.PointOffset,
            layout.PointLength,
            (ulong)collectionCount,
            (ulong)pointCount,
            layout.PayloadOffset,
            layout.PayloadLength,
            layout.IndexOffset,
            layout.IndexLength,
            layout.SparseOffset,
            layout.SparseLength,
            layout.TenantOffset,
            layout.TenantLength,
            layout.TtlOffset,
            layout.TtlLength);

        // Catalog and points are copied without a presence check; a zero-length array copies
        // nothing.
        catalogBytes.CopyTo(image, (int)layout.CatalogOffset);
        pointBytes.CopyTo(image, (int)layout.PointOffset);
        CopyOptional(image, payloadBytes, layout.PayloadOffset);
        CopyOptional(image, indexBytes, layout.IndexOffset);
        CopyOptional(image, sparseBytes, layout.SparseOffset);
        CopyOptional(image, tenantBytes, layout.TenantOffset);
        CopyOptional(image, ttlBytes, layout.TtlOffset);
    }

    /// <summary>
    /// Copies a region only when it has bytes. An empty region has offset 0 in the layout and takes
    /// no space in the image.
    /// </summary>
    private static void CopyOptional(byte[] image, byte[] region, ulong offset)
    {
        if (region.Length != 0)
        {
            region.CopyTo(image, (int)offset);
        }
    }

    /// <summary>
    /// Decodes in stages and returns the first error met: header parse, catalog and point regions,
    /// header-count and cross-reference checks, then the optional regions. Side regions are read
    /// only after the core body passes validation, so an inconsistent catalog or point region is
    /// reported even if a later region is also broken.
    /// </summary>
    public static Result<Snapshot> TryDecode(ReadOnlySpan<byte> image)
    {
        Result<VectorFileHeader> headerResult = VectorFileHeader.TryParse(image);
        if (headerResult.IsSuccess(out VectorFileHeader header, out IError? headerError))
        {
            Result<(ImmutableArray<VectorCatalogEntry> Collections, ImmutableArray<VectorPointRecord> Points)> coreResult =
                TryDecodeCoreRegions(image, header);
            if (coreResult.IsSuccess(out (ImmutableArray<VectorCatalogEntry> Collections, ImmutableArray<VectorPointRecord> Points) core, out IError? coreError))
            {
                // Validation needs both decoded lists, so it runs only after both core regions
                // have decoded.
                Result validateResult = TryValidateDecodedBody(header, core.Collections, core.Points);
                if (validateResult.IsError(out IError? validateError))
                {
                    return Result.Error<Snapshot>(validateError!);
                }

                return TryAssembleSnapshot(image, header, core.Collections, core.Points);
            }

            return Result.Error<Snapshot>(coreError!);
        }

        return Result.Error<Snapshot>(headerError!);
    }

    /// <summary>
    /// Checks that the header counts match the decoded lengths, then applies the same
    /// cross-reference rule that TryEncode applies before writing.
    /// </summary>
    private static Result TryValidateDecodedBody(
        VectorFileHeader header,
        ImmutableArray<VectorCatalogEntry> collections,
        ImmutableArray<VectorPointRecord> points)
    {
        Result headerResult = TryValidateHeaderCounts(header, collections.Length, points.Length);
        if (headerResult.IsError(out IError? headerError))
        {
            return Result.Error(headerError!);
        }

        return TryValidateCrossRefs(collections, points);
    }

    /// <summary>
    /// Decodes the optional regions and on success builds the Snapshot. On failure the decoded core
    /// data is dropped and only the error is returned.
    /// </summary>
    private static Result<Snapshot> TryAssembleSnapshot(
        ReadOnlySpan<byte> image,
        VectorFileHeader header,
        ImmutableArray<VectorCatalogEntry> collections,
        ImmutableArray<VectorPointRecord> points)
    {
        Result<SideRegions> sideResult = TryDecodeSideRegions(image, header);
        if (sideResult.IsSuccess(out SideRegions sides, out IError? sideError))
        {
            return Result.Success(new Snapshot(
                header,
                collections,
                points,
                sides.PayloadSchema,
                sides.Payloads,
                sides.IndexedFields,
                sides.Hnsw,
                sides.Ivf,
                sides.Sparse,
                sides.Tenants,
                sides.TenantBindings,
                sides.DiskAnn,
                sides.Tiers,
                sides.Ttl));
        }

        return Result.Error<Snapshot>(sideError!);
    }

    /// <summary>
    /// Decodes payload and index regions here and the other three in TryDecodeOptionalSideRegions.
    /// The split only passes results along; the first failure in the order payload, index, sparse,
    /// tenant, ttl is the one returned.
    /// </summary>
    private static Result<SideRegions> TryDecodeSideRegions(
        ReadOnlySpan<byte> image,
        VectorFileHeader header)
    {
        Result<(ImmutableArray<VectorPayloadSchemaEntry> PayloadSchema, ImmutableArray<VectorPayloadRecord> Payloads)> payloadResult =
            TryDecodePayload(image, header);
        if (!payloadResult.IsSuccess(
                out (ImmutableArray<VectorPayloadSchemaEntry> PayloadSchema, ImmutableArray<VectorPayloadRecord> Payloads) payloadRegions,
                out IError? payloadError))
        {
            return Result.Error<SideRegions>(payloadError!);
        }

        Result<(ImmutableArray<(uint FieldIndex, string FieldName)> IndexedFields, ImmutableArray<VectorHnswConfigEntry> Hnsw, ImmutableArray<VectorIvfConfigEntry> Ivf, ImmutableArray<VectorDiskAnnConfigEntry> DiskAnn, ImmutableArray<VectorTierConfigEntry> Tiers)> indexResult =
            TryDecodeIndex(image, header);
        if (!indexResult.IsSuccess(
                out (ImmutableArray<(uint FieldIndex, string FieldName)> IndexedFields, ImmutableArray<VectorHnswConfigEntry> Hnsw, ImmutableArray<VectorIvfConfigEntry> Ivf, ImmutableArray<VectorDiskAnnConfigEntry> DiskAnn, ImmutableArray<VectorTierConfigEntry> Tiers) indexRegions,
                out IError? indexError))
        {
            return Result.Error<SideRegions>(indexError!);
        }

        return TryDecodeOptionalSideRegions(image, header, payloadRegions, indexRegions);
    }

    /// <summary>
    /// Each region the header marks absent yields empty arrays, so SideRegions is fully populated
    /// whether or not the file carried that region.
    /// </summary>
    private static Result<SideRegions> TryDecodeOptionalSideRegions(
        ReadOnlySpan<byte> image,
        VectorFileHeader header,
        (ImmutableArray<VectorPayloadSchemaEntry> PayloadSchema, ImmutableArray<VectorPayloadRecord> Payloads) payloadRegions,
        (ImmutableArray<(uint FieldIndex, string FieldName)> IndexedFields, ImmutableArray<VectorHnswConfigEntry> Hnsw, ImmutableArray<VectorIvfConfigEntry> Ivf, ImmutableArray<VectorDiskAnnConfigEntry> DiskAnn, ImmutableArray<VectorTierConfigEntry> Tiers) indexRegions)
    {
        Result<ImmutableArray<VectorSparsePointRecord>> sparseResult = TryDecodeSparse(image, header);
        if (!sparseResult.IsSuccess(out ImmutableArray<VectorSparsePointRecord> sparsePoints, out IError? sparseError))
        {
            return Result.Error<SideRegions>(sparseError!);
        }

        Result<(ImmutableArray<VectorTenantEntry> Tenants, ImmutableArray<(uint TenantId, uint CollectionId)> TenantBindings)> tenantResult = TryDecodeTenants(image, header);
        if (!tenantResult.IsSuccess(
                out (ImmutableArray<VectorTenantEntry> Tenants, ImmutableArray<(uint TenantId, uint CollectionId)> TenantBindings) tenantRegions,
                out IError? tenantError))
        {
            return Result.Error<SideRegions>(tenantError!);
        }

        Result<ImmutableArray<VectorTtlEntry>> ttlResult = TryDecodeTtl(image, header);
        if (!ttlResult.IsSuccess(out ImmutableArray<VectorTtlEntry> ttlEntries, out IError? ttlError))
        {
            return Result.Error<SideRegions>(ttlError!);
        }

        return Result.Success(new SideRegions
        {
            PayloadSchema = payloadRegions.PayloadSchema,
            Payloads = payloadRegions.Payloads,
            IndexedFields = indexRegions.IndexedFields,
            Hnsw = indexRegions.Hnsw,
            Ivf = indexRegions.Ivf,
            Sparse = sparsePoints,
            Tenants = tenantRegions.Tenants,
            TenantBindings = tenantRegions.TenantBindings,
            DiskAnn = indexRegions.DiskAnn,
            Tiers = indexRegions.Tiers,
            Ttl = ttlEntries,
        });
    }

    /// <summary>
    /// A file without a ttl region decodes to an empty list, not an error. The codec also receives
    /// the header's FormatRevision, as the payload and sparse codecs do; the catalog, point, index
    /// and tenant codecs are not given it.
    /// </summary>
    private static Result<ImmutableArray<VectorTtlEntry>> TryDecodeTtl(ReadOnlySpan<byte> image, VectorFileHeader header)
    {
        if (!header.HasTtlRegion)
        {
            return Result.Success(ImmutableArray<VectorTtlEntry>.Empty);
        }

        Result<ReadOnlyMemory<byte>> slice = TrySlice(
            image,
            header.TtlRegionOffset,
            header.TtlRegionByteLength,
            "ttl");
        if (!slice.IsSuccess(out ReadOnlyMemory<byte> sliceBytes, out IError? sliceError))
        {
            return Result.Error<ImmutableArray<VectorTtlEntry>>(sliceError!);
        }

        return VectorTtlRegionCodec.TryDecode(sliceBytes.Span, header.FormatRevision);
    }

    /// <summary>
    /// The tenant region decodes into two lists, both empty when the header has no tenant region.
    /// </summary>
    private static Result<(ImmutableArray<VectorTenantEntry> Tenants, ImmutableArray<(uint TenantId, uint CollectionId)> TenantBindings)>
        TryDecodeTenants(ReadOnlySpan<byte> image, VectorFileHeader header)
    {
        if (!header.HasTenantRegion)
        {
            return Result.Success((
                ImmutableArray<VectorTenantEntry>.Empty,
                ImmutableArray<(uint TenantId, uint CollectionId)>.Empty));
        }

        Result<ReadOnlyMemory<byte>> slice = TrySlice(
            image,
            header.TenantRegionOffset,
            header.TenantRegionByteLength,
            "tenant");
        if (!slice.IsSuccess(out ReadOnlyMemory<byte> sliceBytes, out IError? sliceError))
        {
            return Result.Error<(ImmutableArray<VectorTenantEntry>, ImmutableArray<(uint TenantId, uint CollectionId)>)>(sliceError!);
        }

        return VectorTenantRegionCodec.TryDecode(sliceBytes.Span);
    }

    /// <summary>
    /// Same pattern as TryDecodeTtl: an absent region gives an empty list, and a present one is
    /// bounds-checked, copied out and decoded with the format revision.
    /// </summary>
    private static Result<ImmutableArray<VectorSparsePointRecord>> TryDecodeSparse(
        ReadOnlySpan<byte> image,
        VectorFileHeader header)
    {
        if (!header.HasSparseRegion)
        {
            return Result.Success(ImmutableArray<VectorSparsePointRecord>.Empty);
        }

        Result<ReadOnlyMemory<byte>> slice = TrySlice(
            image,
            header.SparseRegionOffset,
            header.SparseRegionByteLength,
            "sparse");
        if (!slice.IsSuccess(out ReadOnlyMemory<byte> sliceBytes, out IError? sliceError))
        {
            return Result.Error<ImmutableArray<VectorSparsePointRecord>>(sliceError!);
        }

        return VectorSparseRegionCodec.TryDecode(sliceBytes.Span, header.FormatRevision);
    }

    /// <summary>
    /// Both core slices are taken and bounds-checked before either is decoded, so an out-of-range
    /// point region fails even when the catalog would have decoded. Each region is decoded only
    /// when the header marks it present. Otherwise its list stays empty and must then agree with
    /// the header counts in TryValidateHeaderCounts.
    /// </summary>
    private static Result<(ImmutableArray<VectorCatalogEntry> Collections, ImmutableArray<VectorPointRecord> Points)>
        TryDecodeCoreRegions(ReadOnlySpan<byte> image, VectorFileHeader header)
    {
        Result<ReadOnlyMemory<byte>> catalogSlice = TrySlice(
            image,
            header.CatalogRegionOffset,
            header.CatalogRegionByteLength,
            "catalog");
        if (!catalogSlice.IsSuccess(out ReadOnlyMemory<byte> catalogBytes, out IError? catalogSliceError))
        {
            return Result.Error<(ImmutableArray<VectorCatalogEntry>, ImmutableArray<VectorPointRecord>)>(catalogSliceError!);
        }

        Result<ReadOnlyMemory<byte>> pointSlice = TrySlice(
            image,
            header.PointRegionOffset,
            header.PointRegionByteLength,
            "point");
        if (!pointSlice.IsSuccess(out ReadOnlyMemory<byte> pointBytes, out IError? pointSliceError))
        {
            return Result.Error<(ImmutableArray<VectorCatalogEntry>, ImmutableArray<VectorPointRecord>)>(pointSliceError!);
        }

        ImmutableArray<VectorCatalogEntry> collections = ImmutableArray<VectorCatalogEntry>.Empty;
        // When the header reports no catalog region, the slice above has still been
        // bounds-checked, but its bytes are ignored.
        if (header.HasCatalogRegion)
        {
            Result<ImmutableArray<VectorCatalogEntry>> catalogResult = VectorCatalogCodec.TryDecode(catalogBytes.Span);
            // On success the out parameter writes the decoded array straight into collections,
            // replacing the empty default.
            if (!catalogResult.IsSuccess(out collections, out IError? catalogError))
            {
                return Result.Error<(ImmutableArray<VectorCatalogEntry>, ImmutableArray<VectorPointRecord>)>(catalogError!);
            }
        }

        ImmutableArray<VectorPointRecord> points = ImmutableArray<VectorPointRecord>.Empty;
        if (header.HasPointRegion)
        {
            Result<ImmutableArray<VectorPointRecord>> pointResult = VectorPointRegionCodec.TryDecode(pointBytes.Span);
            if (!pointResult.IsSuccess(out points, out IError? pointError))
            {
                return Result.Error<(ImmutableArray<VectorCatalogEntry>, ImmutableArray<VectorPointRecord>)>(pointError!);
            }
        }

        return Result.Success((collections, points));
    }

    /// <summary>
    /// An absent payload region gives empty schema and payload lists. A present one is decoded with
    /// the header's FormatRevision.
    /// </summary>
    private static Result<(ImmutableArray<VectorPayloadSchemaEntry> PayloadSchema, ImmutableArray<VectorPayloadRecord> Payloads)>
        TryDecodePayload(ReadOnlySpan<byte> image, VectorFileHeader header)
    {
        if (!header.HasPayloadRegion)
        {
            return Result.Success((
                ImmutableArray<VectorPayloadSchemaEntry>.Empty,
                ImmutableArray<VectorPayloadRecord>.Empty));
        }

        Result<ReadOnlyMemory<byte>> slice = TrySlice(
            image,
            header.PayloadRegionOffset,
            header.PayloadRegionByteLength,
            "payload");
        if (!slice.IsSuccess(out ReadOnlyMemory<byte> sliceBytes, out IError? sliceError))
        {
            return Result.Error<(ImmutableArray<VectorPayloadSchemaEntry>, ImmutableArray<VectorPayloadRecord>)>(sliceError!);
        }

        return VectorPayloadRegionCodec.TryDecode(sliceBytes.Span, header.FormatRevision);
    }

    /// <summary>
    /// The index region decodes into five lists at once; without the region all five are empty.
    /// </summary>
    private static Result<(ImmutableArray<(uint FieldIndex, string FieldName)> IndexedFields, ImmutableArray<VectorHnswConfigEntry> Hnsw, ImmutableArray<VectorIvfConfigEntry> Ivf, ImmutableArray<VectorDiskAnnConfigEntry> DiskAnn, ImmutableArray<VectorTierConfigEntry> Tiers)>
        TryDecodeIndex(ReadOnlySpan<byte> image, VectorFileHeader header)
    {
        if (!header.HasIndexRegion)
        {
            return Result.Success((
                ImmutableArray<(uint FieldIndex, string FieldName)>.Empty,
                ImmutableArray<VectorHnswConfigEntry>.Empty,
                ImmutableArray<VectorIvfConfigEntry>.Empty,
                ImmutableArray<VectorDiskAnnConfigEntry>.Empty,
                ImmutableArray<VectorTierConfigEntry>.Empty));
        }

        Result<ReadOnlyMemory<byte>> slice = TrySlice(
            image,
            header.IndexRegionOffset,
            header.IndexRegionByteLength,
            "index");
        if (!slice.IsSuccess(out ReadOnlyMemory<byte> sliceBytes, out IError? sliceError))
        {
            return Result.Error<(ImmutableArray<(uint FieldIndex, string FieldName)>, ImmutableArray<VectorHnswConfigEntry>, ImmutableArray<VectorIvfConfigEntry>, ImmutableArray<VectorDiskAnnConfigEntry>, ImmutableArray<VectorTierConfigEntry>)>(sliceError!);
        }

        return VectorIndexRegionCodec.TryDecode(sliceBytes.Span);
    }

    /// <summary>
    /// Collections are checked before points and the first mismatch is returned. Example: a header
    /// claiming 3 collections over a catalog that decodes 2 gives the collection_count error, and
    /// the point count is not looked at.
    /// </summary>
    private static Result TryValidateHeaderCounts(VectorFileHeader header, int collectionCount, int pointCount)
    {
        if ((long)header.CollectionCount != collectionCount)
        {
            return Result.Error(VectorErrors.Format(
                $"Header collection_count {header.CollectionCount} does not match catalog {collectionCount}."));
        }

        if ((long)header.PointCount != pointCount)
        {
            return Result.Error(VectorErrors.Format(
                $"Header point_count {header.PointCount} does not match point region {pointCount}."));
        }

        return Result.Success();
    }

    /// <summary>
    /// CollectionId is a zero-based position in collections. With two collections, ids 0 and 1 pass
    /// and id 2 fails. A point with an empty Dense array skips the dimension check. Otherwise its
    /// length must equal the collection's Dimensions, so 4 values against a 3-dimension collection
    /// is an error. Checking stops at the first bad point.
    /// </summary>
    private static Result TryValidateCrossRefs(IReadOnlyList<VectorCatalogEntry> collections, IReadOnlyList<VectorPointRecord> points)
    {
        foreach (VectorPointRecord point in points)
        {
            // The comparison is done in uint, so the (int) index below is never negative or past
            // the end of the list.
            if (point.CollectionId >= (uint)collections.Count)
            {
                return Result.Error(VectorErrors.Format(
                    $"Point {point.PointId} references unknown collection_id {point.CollectionId}."));
            }

            VectorCatalogEntry collection = collections[(int)point.CollectionId];
            if (point.Dense.Length != 0 && point.Dense.Length != collection.Dimensions)
            {
                return Result.Error(VectorErrors.Format(
                    $"Point {point.PointId} dimensions {point.Dense.Length} != collection '{collection.Name}' dimensions {collection.Dimensions}."));
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Returns a copy of the requested byte range. Offset 0 with length 0 is the absent-region
    /// marker and yields empty memory without a bounds check. Otherwise the range must lie wholly
    /// inside the image. Example: for a 100-byte image, offset 90 with length 20 fails because 20
    /// &gt; 100 - 90.
    /// </summary>
    private static Result<ReadOnlyMemory<byte>> TrySlice(
        ReadOnlySpan<byte> image,
        ulong offset,
        ulong length,
        string regionName)
    {
        if (offset == 0 && length == 0)
        {
            return Result.Success(ReadOnlyMemory<byte>.Empty);
        }

        // The length test subtracts offset from the image length instead of adding offset and
        // length, so a huge length cannot wrap around and pass. Once both tests hold, offset and
        // length each fit in int, so the casts below do not truncate.
        if (offset > (ulong)image.Length || length > (ulong)(image.Length - (long)offset))
        {
            return Result.Error<ReadOnlyMemory<byte>>(VectorErrors.Format(
                $"{regionName} region [{offset},{offset + length}) is outside file length {image.Length}."));
        }

        // ToArray copies the bytes because a ReadOnlySpan cannot be held in ReadOnlyMemory. The
        // returned memory does not share storage with the caller's buffer.
        return Result.Success((ReadOnlyMemory<byte>)image.Slice((int)offset, (int)length).ToArray());
    }

    /// <summary>
    /// Result of TryDecode, which callers may also construct directly. It holds the parsed header
    /// plus one immutable list per region.
    /// </summary>
    public sealed class Snapshot
    {
        /// <summary>
        /// Every optional list passed as default is replaced with an empty array, so callers can
        /// enumerate them without IsDefault checks. Collections and Points are stored exactly as
        /// given, so a default array passed for them stays default.
        /// </summary>
        public Snapshot(
            VectorFileHeader header,
            ImmutableArray<VectorCatalogEntry> collections,
            ImmutableArray<VectorPointRecord> points,
            ImmutableArray<VectorPayloadSchemaEntry> payloadSchema = default,
            ImmutableArray<VectorPayloadRecord> payloads = default,
            ImmutableArray<(uint FieldIndex, string FieldName)> indexedFields = default,
            ImmutableArray<VectorHnswConfigEntry> hnswConfigs = default,
            ImmutableArray<VectorIvfConfigEntry> ivfConfigs = default,
            ImmutableArray<VectorSparsePointRecord> sparsePoints = default,
            ImmutableArray<VectorTenantEntry> tenants = default,
            ImmutableArray<(uint TenantId, uint CollectionId)> tenantBindings = default,
            ImmutableArray<VectorDiskAnnConfigEntry> diskAnnConfigs = default,
            ImmutableArray<VectorTierConfigEntry> tierConfigs = default,
            ImmutableArray<VectorTtlEntry> ttlEntries = default)
        {
            Header = header;
            Collections = collections;
            Points = points;
            PayloadSchema = payloadSchema.IsDefault ? ImmutableArray<VectorPayloadSchemaEntry>.Empty : payloadSchema;
            Payloads = payloads.IsDefault ? ImmutableArray<VectorPayloadRecord>.Empty : payloads;
            IndexedFields = indexedFields.IsDefault
                ? ImmutableArray<(uint FieldIndex, string FieldName)>.Empty
                : indexedFields;
            HnswConfigs = hnswConfigs.IsDefault ? ImmutableArray<VectorHnswConfigEntry>.Empty : hnswConfigs;
            IvfConfigs = ivfConfigs.IsDefault ? ImmutableArray<VectorIvfConfigEntry>.Empty : ivfConfigs;
            SparsePoints = sparsePoints.IsDefault ? ImmutableArray<VectorSparsePointRecord>.Empty : sparsePoints;
            Tenants = tenants.IsDefault ? ImmutableArray<VectorTenantEntry>.Empty : tenants;
            TenantBindings = tenantBindings.IsDefault
                ? ImmutableArray<(uint TenantId, uint CollectionId)>.Empty
                : tenantBindings;
            DiskAnnConfigs = diskAnnConfigs.IsDefault ? ImmutableArray<VectorDiskAnnConfigEntry>.Empty : diskAnnConfigs;
            TierConfigs = tierConfigs.IsDefault ? ImmutableArray<VectorTierConfigEntry>.Empty : tierConfigs;
            TtlEntries = ttlEntries.IsDefault ? ImmutableArray<VectorTtlEntry>.Empty : ttlEntries;
        }

        public VectorFileHeader Header { get; }

        public ImmutableArray<VectorCatalogEntry> Collections { get; }

        public ImmutableArray<VectorPointRecord> Points { get; }

        public ImmutableArray<VectorPayloadSchemaEntry> PayloadSchema { get; }

        public ImmutableArray<VectorPayloadRecord> Payloads { get; }

        public ImmutableArray<(uint FieldIndex, string FieldName)> IndexedFields { get; }

        public ImmutableArray<VectorHnswConfigEntry> HnswConfigs { get; }

        public ImmutableArray<VectorIvfConfigEntry> IvfConfigs { get; }

        public ImmutableArray<VectorSparsePointRecord> SparsePoints { get; }

        public ImmutableArray<VectorTenantEntry> Tenants { get; }

        public ImmutableArray<(uint TenantId, uint CollectionId)> TenantBindings { get; }

        public ImmutableArray<VectorDiskAnnConfigEntry> DiskAnnConfigs { get; }

        public ImmutableArray<VectorTierConfigEntry> TierConfigs { get; }

        public ImmutableArray<VectorTtlEntry> TtlEntries { get; }
    }

    /// <summary>
    /// Offsets and lengths of every region plus the total image size, as computed by LayoutRegions
    /// and written into the header. Absent optional regions hold 0 for both offset and length.
    /// </summary>
    private readonly struct RegionLayout
    {
        public RegionLayout(
            ulong catalogOffset,
            ulong catalogLength,
            ulong pointOffset,
            ulong pointLength,
            ulong payloadOffset,
            ulong payloadLength,
            ulong indexOffset,
            ulong indexLength,
            ulong sparseOffset,
            ulong sparseLength,
            ulong tenantOffset,
            ulong tenantLength,
            ulong ttlOffset,
            ulong ttlLength,
            ulong totalLength)
        {
            CatalogOffset = catalogOffset;
            CatalogLength = catalogLength;
            PointOffset = pointOffset;
            PointLength = pointLength;
            PayloadOffset = payloadOffset;
            PayloadLength = payloadLength;
            IndexOffset = indexOffset;
            IndexLength = indexLength;
            SparseOffset = sparseOffset;
            SparseLength = sparseLength;
            TenantOffset = tenantOffset;
            TenantLength = tenantLength;
            TtlOffset = ttlOffset;
            TtlLength = ttlLength;
            TotalLength = totalLength;
        }

        public ulong CatalogOffset { get; }

        public ulong CatalogLength { get; }

        public ulong PointOffset { get; }

        public ulong PointLength { get; }

        public ulong PayloadOffset { get; }

        public ulong PayloadLength { get; }

        public ulong IndexOffset { get; }

        public ulong IndexLength { get; }

        public ulong SparseOffset { get; }

        public ulong SparseLength { get; }

        public ulong TenantOffset { get; }

        public ulong TenantLength { get; }

        public ulong TtlOffset { get; }

        public ulong TtlLength { get; }

        public ulong TotalLength { get; }
    }

    /// <summary>
    /// Carries the decoded optional regions from TryDecodeOptionalSideRegions to
    /// TryAssembleSnapshot. Its members are required init properties, so the compiler rejects any
    /// creation that leaves one unset.
    /// </summary>
    private sealed class SideRegions
    {
        public required ImmutableArray<VectorPayloadSchemaEntry> PayloadSchema { get; init; }

        public required ImmutableArray<VectorPayloadRecord> Payloads { get; init; }

        public required ImmutableArray<(uint FieldIndex, string FieldName)> IndexedFields { get; init; }

        public required ImmutableArray<VectorHnswConfigEntry> Hnsw { get; init; }

        public required ImmutableArray<VectorIvfConfigEntry> Ivf { get; init; }

        public required ImmutableArray<VectorSparsePointRecord> Sparse { get; init; }

        public required ImmutableArray<VectorTenantEntry> Tenants { get; init; }

        public required ImmutableArray<(uint TenantId, uint CollectionId)> TenantBindings { get; init; }

        public required ImmutableArray<VectorDiskAnnConfigEntry> DiskAnn { get; init; }

        public required ImmutableArray<VectorTierConfigEntry> Tiers { get; init; }

        public required ImmutableArray<VectorTtlEntry> Ttl { get; init; }
    }
}
