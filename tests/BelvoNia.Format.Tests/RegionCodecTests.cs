/*
 * Tests each region codec alone: file header, catalog, points, payload cells and region, index,
 * sparse, tenant and TTL. Most tests encode, decode and compare fields; others patch one byte or
 * change the length of an encoded buffer and check the exact error text. Encoders that refuse
 * their input throw exceptions, while decoders report failure through a Result read with the
 * Failures helpers.
 */
using System.Collections.Immutable;
using static BelvoNia.Format.Tests.Failures;

namespace BelvoNia.Format.Tests;

public class RegionCodecTests
{
    [Fact]
    public void HeaderWritesAndParsesEveryRegion()
    {
        byte[] bytes = new byte[512];
        // After the buffer come catalog offset 512 and length 10, point region 522 and 20,
        // collection and point counts 3 and 4, then the payload, index, sparse, tenant and TTL
        // pairs, each region starting where the one before ends (522 + 20 = 542).
        VectorFileHeader.WriteV1(bytes, 512, 10, 522, 20, 3, 4, 542, 5, 547, 6, 553, 7, 560, 8, 568, 9);

        // TryParse sees only the 512 header bytes, so it checks the fields, not whether regions
        // fit in a file; VectorPrimaryImage.TryDecode makes that check.
        VectorFileHeader h = Value(VectorFileHeader.TryParse(bytes));

        // Despite its name, WriteV1 writes format revision 2.
        Assert.Equal((2, 3UL, 4UL), (h.FormatRevision, h.CollectionCount, h.PointCount));
        Assert.Equal(
            new ulong[] { 512, 10, 522, 20, 542, 5, 547, 6, 553, 7, 560, 8, 568, 9 },
            new[] { h.CatalogRegionOffset, h.CatalogRegionByteLength, h.PointRegionOffset, h.PointRegionByteLength, h.PayloadRegionOffset, h.PayloadRegionByteLength, h.IndexRegionOffset, h.IndexRegionByteLength, h.SparseRegionOffset, h.SparseRegionByteLength, h.TenantRegionOffset, h.TenantRegionByteLength, h.TtlRegionOffset, h.TtlRegionByteLength });
        // HasTtlRegion is true because the TTL pair (568, 9) is non-zero.
        Assert.True(h.HasTtlRegion);
    }

    [Theory]
    [InlineData(0, (byte)'X', "Vector magic mismatch (expected MISHVECT1). Hint: wrong file type or corrupt header.")]
    [InlineData(10, 0, "Unsupported vector format_revision 0. Hint: compatibility window is 1–2.")]
    [InlineData(10, 3, "Unsupported vector format_revision 3. Hint: compatibility window is 1–2.")]
    [InlineData(13, 1, "Unexpected vector header_byte_length 256. Hint: expected 512.")]
    [InlineData(24, 0, "Catalog region offset/length must both be zero or both non-zero.")]
    [InlineData(136, 1, "Ttl region offset/length must both be zero or both non-zero.")]
    public void HeaderParseRefusesABadField(int at, byte value, string message)
    {
        byte[] bytes = new byte[512];
        // Only catalog and point regions are written; every other pair stays zero, which the
        // both-zero rule accepts.
        VectorFileHeader.WriteV1(bytes, 512, 10, 522, 20, 1, 1);
        bytes[at] = value;

        Assert.Equal(message, Message(VectorFileHeader.TryParse(bytes)));
    }

    [Fact]
    public void HeaderParseRefusesFewerThan512Bytes() =>
        Assert.Equal("Vector header truncated. Hint: file must be at least 512 bytes.", Message(VectorFileHeader.TryParse(new byte[511])));

    [Fact]
    public void CatalogRoundTripsWithDenseIds()
    {
        // Catalog ids must run 0, 1, … in order; the second entry omits modality and reads back
        // with its defaults, and modality 5 is the top of the accepted 0–5 range.
        ImmutableArray<VectorCatalogEntry> entries = Value(VectorCatalogCodec.TryDecode(VectorCatalogCodec.Encode([new(0, "a", 3, 2, 5), new(1, "b", 1, 0)])));

        Assert.Equal((0u, "a", 3u, (byte)2, (byte)5), (entries[0].CollectionId, entries[0].Name, entries[0].Dimensions, entries[0].Metric, entries[0].Modality));
        Assert.Equal((1u, "b"), (entries[1].CollectionId, entries[1].Name));
    }

    [Fact]
    public void CatalogEncodeRefusesANonDenseId() =>
        Assert.Throws<ArgumentException>(() => VectorCatalogCodec.Encode([new(1, "a", 3, 0)]));

    [Theory]
    [InlineData(12, 6, "Catalog modality byte 6 is unknown (collection 0). Hint: use 0–5.")]
    [InlineData(7, 0, "Collection 'a' dimensions must be ≥ 1.")]
    [InlineData(6, (byte)' ', "Collection id 0 has empty name.")]
    [InlineData(13, 0, "Catalog has 1 trailing byte(s).")]
    public void CatalogDecodeRefusesABadEntry(int at, byte value, string message)
    {
        // One entry: count(4) name_length(2) 'a' dims(4 at 7) metric modality(at 12), then one extra byte at 13.
        byte[] bytes = [.. VectorCatalogCodec.Encode([new(0, "a", 3, 0)]), 0];
        // The three field rows fail with their own message despite the extra byte, so field checks
        // come before the trailing-byte check; setting the dims low byte at 7 to 0 makes
        // dimensions 0, and a one-space name counts as empty.
        bytes[at] = value;

        Assert.Equal(message, Message(VectorCatalogCodec.TryDecode(bytes)));
    }

    [Fact]
    public void PointsRoundTrip()
    {
        // Collection id 2 is accepted because this codec alone does not check points against a
        // catalog.
        VectorPointRecord point = Assert.Single(Value(VectorPointRegionCodec.TryDecode(VectorPointRegionCodec.Encode([new(7, 2, [0.5f, -1f])]))));

        Assert.Equal((7UL, 2u), (point.PointId, point.CollectionId));
        Assert.Equal([0.5f, -1f], point.Dense);
    }

    [Theory]
    [InlineData(-1, "Point region truncated at record 0 dense vector (dims=2).")]
    [InlineData(1, "Point region has 1 trailing byte(s).")]
    public void PointDecodeRefusesAWrongLength(int lengthChange, string message)
    {
        byte[] bytes = VectorPointRegionCodec.Encode([new(7, 2, [0.5f, -1f])]);
        // Dropping one byte cuts the last float of the vector; the message still reports dims=2,
        // so the dimension count is read before the vector. Adding one byte leaves it unread after
        // the last record.
        bytes = lengthChange < 0 ? bytes[..^1] : [.. bytes, 0];

        Assert.Equal(message, Message(VectorPointRegionCodec.TryDecode(bytes)));
    }

    [Fact]
    public void PayloadRoundTripsSchemaAndRecords()
    {
        byte[] bytes = VectorPayloadRegionCodec.Encode(
            [new(3, "n", VectorPayloadKind.Int64)],
            [new(9, [VectorPayloadCell.FromInt64("n", 42)], 3)]);

        (ImmutableArray<VectorPayloadSchemaEntry> schema, ImmutableArray<VectorPayloadRecord> records) = Value(VectorPayloadRegionCodec.TryDecode(bytes));

        Assert.Equal((3u, "n", VectorPayloadKind.Int64), (schema[0].CollectionId, schema[0].FieldName, schema[0].Kind));
        Assert.Equal((9UL, (uint?)3, "n", 42L), (records[0].PointId, records[0].CollectionId, records[0].Cells[0].Name, records[0].Cells[0].Int64));
    }

    [Fact]
    public void PayloadCellsRefuseTruncationOrAnUnknownKind()
    {
        // One cell: count(2) name_length(2) 'n' kind(at 5) i64.
        using MemoryStream stream = new();
        VectorPayloadCellCodec.WriteCells(stream, [VectorPayloadCell.FromInt64("n", 42)]);
        byte[] bytes = stream.ToArray();
        int offset = 0;
        // Dropping the last byte leaves seven of the eight bytes of the Int64 value.
        Assert.Equal("Int64 payload truncated.", Message(VectorPayloadCellCodec.TryReadCells(bytes[..^1], ref offset)));

        bytes[5] = 9;
        // The offset is passed by ref and moves as cells are read, so it is reset so the second
        // read starts again at the cell count.
        offset = 0;
        Assert.Equal("Unknown payload kind 9.", Message(VectorPayloadCellCodec.TryReadCells(bytes, ref offset)));
    }

    [Fact]
    public void PayloadCellsRefuseToWriteAValueLongerThanItsU16Length()
    {
        // Cut to 16 bits, the length would give an image that does not read back.
        string text = new('x', 70_000);
        using MemoryStream stream = new();
        // 70,000 is over 65,535, the largest u16, so the writer throws instead of writing a cut
        // length; the third case shows an Int64 array's element count is also held in a u16.
        Assert.Throws<OverflowException>(() => VectorPayloadCellCodec.WriteCells(stream, [VectorPayloadCell.FromUtf8("s", text)]));
        Assert.Throws<OverflowException>(() => VectorPayloadCellCodec.WriteCells(stream, [VectorPayloadCell.FromUtf8Array("a", [text])]));
        Assert.Throws<OverflowException>(() => VectorPayloadCellCodec.WriteCells(stream, [VectorPayloadCell.FromInt64Array("i", [.. new long[70_000]])]));
    }

    /// <summary>
    /// Builds an index region with one directory field and one entry in each of the HNSW, IVF,
    /// DiskANN and tier lists, then appends any extra bytes given.
    /// </summary>
    private static byte[] IndexRegion(params byte[] extra) => [.. VectorIndexRegionCodec.Encode(
        [(4u, "f")],
        [new VectorHnswConfigEntry(1, 8, 100, 40, ready: false, extendCandidates: true, keepPrunedConnections: true)],
        [new VectorIvfConfigEntry(1, 16, 4, 0, 0, false, true)],
        [new VectorDiskAnnConfigEntry(1, 24, 1.5f, 2, 8, 256, false)],
        [new VectorTierConfigEntry(1, 2, 1 << 20, 1)]), .. extra];

    [Fact]
    public void IndexRoundTripsDirectoryAndEveryTrailer()
    {
        var (fields, hnsw, ivf, diskAnn, tiers) = Value(VectorIndexRegionCodec.TryDecode(IndexRegion()));

        Assert.Equal((4u, "f"), Assert.Single(fields));
        Assert.Equal((1u, 8, 100, 40), (hnsw[0].CollectionId, hnsw[0].M, hnsw[0].EfConstruction, hnsw[0].EfSearch));
        // ExtendPrune was not passed and comes back false, while the named extendCandidates and
        // keepPrunedConnections come back true.
        Assert.Equal((false, true, false, true), (hnsw[0].Ready, hnsw[0].ExtendCandidates, hnsw[0].ExtendPrune, hnsw[0].KeepPrunedConnections));
        Assert.Equal((16, 4, false, true), (ivf[0].Nlist, ivf[0].Nprobe, ivf[0].HasPq, ivf[0].Ready));
        // HasPq is false for the IVF entry given 0 subspaces and codebook size 0, and true for
        // this DiskANN entry given 8 and 256.
        Assert.Equal((24, 1.5f, 2, 8, 256, true), (diskAnn[0].MaxDegree, diskAnn[0].Alpha, diskAnn[0].BeamWidth, diskAnn[0].Subspaces, diskAnn[0].CodebookSize, diskAnn[0].HasPq));
        Assert.Equal(((byte)2, 1L << 20, (byte)1), (tiers[0].Tier, tiers[0].MaxAnnResidentBytes, tiers[0].WarmupPolicy));
    }

    [Theory]
    [InlineData(11, 0)] // ends after the directory: count(4) id(4) name_length(2) 'f'
    [InlineData(32, 1)] // ends after the HNSW trailer: count(4) and one 17-byte entry
    public void IndexRegionEndingEarlyLeavesTheLaterTrailersEmpty(int length, int hnswCount)
    {
        // A region cut exactly at a trailer boundary still decodes, and every trailer past the cut
        // comes back empty rather than as an error.
        var (fields, hnsw, ivf, diskAnn, tiers) = Value(VectorIndexRegionCodec.TryDecode(IndexRegion()[..length]));

        Assert.Single(fields);
        Assert.Equal(hnswCount, hnsw.Length);
        Assert.True(ivf.IsEmpty && diskAnn.IsEmpty && tiers.IsEmpty);
    }

    [Fact]
    public void IndexRegionRefusesTrailingBytes() =>
        Assert.Equal("Index region has 1 trailing byte(s).", Message(VectorIndexRegionCodec.TryDecode(IndexRegion(0))));

    [Fact]
    public void SparseRoundTrips()
    {
        VectorSparsePointRecord point = Assert.Single(Value(VectorSparseRegionCodec.TryDecode(VectorSparseRegionCodec.Encode([new(5, [("x", 0.5f), ("y", 2f)], 1)]))));

        Assert.Equal((5UL, (uint?)1), (point.PointId, point.CollectionId));
        // Terms come back in the order they were written.
        Assert.Equal(new[] { ("x", 0.5f), ("y", 2f) }, point.Terms);
    }

    [Theory]
    [InlineData(0, 3600L, 2)] // 16-byte trailer entries
    [InlineData(4, 3600L, 0)] // older 12-byte entries: no max_concurrent_ops
    [InlineData(20, 0L, 0)] // no trailer
    public void TenantsRoundTripWithOrWithoutTheTtlTrailer(int cutFromEnd, long ttl, int maxConcurrentOps)
    {
        byte[] bytes = VectorTenantRegionCodec.Encode([new(3, "t", 1, 2.5, 4, 3600, 2)], [(3u, 0u)]);

        // A one-entry trailer is count(4) plus a 16-byte entry: cutting 4 leaves a 12-byte entry
        // with MaxConcurrentOps 0, and cutting 20 removes the trailer, so the TTL also reads 0;
        // cutting 0 keeps the whole array. The bindings still decode, so they sit before the
        // trailer.
        var (tenants, bindings) = Value(VectorTenantRegionCodec.TryDecode(bytes[..^cutFromEnd]));

        VectorTenantEntry tenant = Assert.Single(tenants);
        Assert.Equal((3u, "t", 1L, 2.5, 4L), (tenant.TenantId, tenant.Name, tenant.MaxRamBytes, tenant.MaxQps, tenant.MaxStorageBytes));
        Assert.Equal((ttl, maxConcurrentOps), (tenant.DefaultTtlMilliseconds, tenant.MaxConcurrentOps));
        Assert.Equal((3u, 0u), Assert.Single(bindings));
    }

    [Fact]
    public void TtlRoundTrips()
    {
        VectorTtlEntry entry = Assert.Single(Value(VectorTtlRegionCodec.TryDecode(VectorTtlRegionCodec.Encode([new(8, 1234, 2)]))));

        Assert.Equal((8UL, 1234L, (uint?)2), (entry.PointId, entry.ExpiresAtUnixMilliseconds, entry.CollectionId));
    }

    [Fact]
    public void TtlRefusesANonPositiveExpiry() =>
        Assert.Equal("TTL entry for point 8 has non-positive expiry.", Message(VectorTtlRegionCodec.TryDecode(VectorTtlRegionCodec.Encode([new(8, 0)]))));
}
