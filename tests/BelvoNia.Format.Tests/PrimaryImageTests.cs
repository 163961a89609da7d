/*
 * Exercises VectorPrimaryImage, which writes a catalog, point records and optional payload, index,
 * sparse, tenant and TTL regions into one byte image and reads it back as a Snapshot. Each test
 * either sends data through TryEncode and TryDecode, or damages an encoded image and checks the
 * exact error text in the failed Result. The Failures helpers Value and Message unwrap each Result
 * and fail the test on the wrong outcome. The last test builds a revision-1 image by hand from the
 * region codecs and the header writer, to check that older records decode with no collection id.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using static BelvoNia.Format.Tests.Failures;

namespace BelvoNia.Format.Tests;

public class PrimaryImageTests
{
    /// <summary>
    /// Collection ids 0 and 1 are dense; "docs" has 2 dimensions (metric 1, modality 3) and "img"
    /// has 3, and each point below has as many floats as its collection's dimension count.
    /// </summary>
    private static readonly VectorCatalogEntry[] Collections = [new(0, "docs", 2, 1, modality: 3), new(1, "img", 3, 0)];
    private static readonly VectorPointRecord[] Points = [new(10, 0, [1f, 2f]), new(11, 1, [1f, 2f, 3f])];

    /// <summary>
    /// Passes only the catalog and the points, so tests that use it get an image with just those
    /// two regions.
    /// </summary>
    private static Robotico.Result.Result<byte[]> Encode(VectorPointRecord[] points) => VectorPrimaryImage.TryEncode(Collections, points);

    [Fact]
    public void EncodeThenDecodeGivesBackEveryRegion()
    {
        // One cell from each factory; the date cell is read back through Int64, so it is stored as
        // a 64-bit millisecond count.
        VectorPayloadCell[] cells =
        [
            VectorPayloadCell.FromUtf8("title", "hello"),
            VectorPayloadCell.FromInt64("views", -5),
            VectorPayloadCell.FromDouble("score", 0.25),
            VectorPayloadCell.FromBoolean("public", true),
            VectorPayloadCell.FromDateTimeUnixMs("at", 1_700_000_000_000),
            VectorPayloadCell.FromUtf8Array("tags", ["a", "b"]),
            VectorPayloadCell.FromInt64Array("ids", [1, 2]),
        ];
        byte[] image = Value(VectorPrimaryImage.TryEncode(
            Collections,
            Points,
            [new VectorPayloadSchemaEntry(0, "title", VectorPayloadKind.Utf8String)],
            [new VectorPayloadRecord(10, [.. cells], 0)],
            [(0u, "title")],
            [new VectorHnswConfigEntry(0, 16, 200, 64, ready: true, extendPrune: true)],
            [new VectorIvfConfigEntry(1, 8, 2, 4, 256, residual: true, ready: false)],
            [new VectorSparsePointRecord(10, [("cat", 0.5f)], 0)],
            [new VectorTenantEntry(7, "acme", 1024, 10.5, 2048, 60_000, 4)],
            [(7u, 0u)],
            [new VectorDiskAnnConfigEntry(1, 32, 1.2f, 4, 0, 0, true)],
            [new VectorTierConfigEntry(0, 1, 4096, 2)],
            [new VectorTtlEntry(11, 1_800_000_000_000, 1)]));

        VectorPrimaryImage.Snapshot s = Value(VectorPrimaryImage.TryDecode(image));

        // TryEncode writes revision 2, the upper end of the 1–2 window the header parser accepts.
        Assert.Equal(2, s.Header.FormatRevision);
        Assert.Equal(["docs", "img"], s.Collections.Select(c => c.Name));
        Assert.Equal(((byte)1, (byte)3), (s.Collections[0].Metric, s.Collections[0].Modality));
        Assert.Equal(new[] { 2, 3 }, s.Points.Select(p => p.Dimensions));
        Assert.Equal([1f, 2f, 3f], s.Points[1].Dense);
        Assert.Equal(("title", VectorPayloadKind.Utf8String), (s.PayloadSchema[0].FieldName, s.PayloadSchema[0].Kind));
        VectorPayloadRecord payload = Assert.Single(s.Payloads);
        Assert.Equal((10UL, (uint?)0), (payload.PointId, payload.CollectionId));
        Assert.Equal(cells.Select(c => c.Kind), payload.Cells.Select(c => c.Kind));
        Assert.Equal("hello", payload.Cells[0].Utf8);
        Assert.Equal(-5, payload.Cells[1].Int64);
        Assert.Equal(0.25, payload.Cells[2].Double);
        Assert.True(payload.Cells[3].Boolean);
        Assert.Equal(1_700_000_000_000, payload.Cells[4].Int64);
        Assert.Equal(new[] { "a", "b" }, payload.Cells[5].Utf8Array);
        Assert.Equal(new[] { 1L, 2L }, payload.Cells[6].Int64Array);
        Assert.Equal((0u, "title"), Assert.Single(s.IndexedFields));
        // ExtendCandidates was not passed to the constructor and comes back false, while the named
        // ready and extendPrune flags come back true.
        Assert.Equal((16, 200, 64, true, false, true), (s.HnswConfigs[0].M, s.HnswConfigs[0].EfConstruction, s.HnswConfigs[0].EfSearch, s.HnswConfigs[0].Ready, s.HnswConfigs[0].ExtendCandidates, s.HnswConfigs[0].ExtendPrune));
        Assert.Equal((1u, 8, 2, 4, 256, true, false), (s.IvfConfigs[0].CollectionId, s.IvfConfigs[0].Nlist, s.IvfConfigs[0].Nprobe, s.IvfConfigs[0].Subspaces, s.IvfConfigs[0].CodebookSize, s.IvfConfigs[0].Residual, s.IvfConfigs[0].Ready));
        Assert.Equal((32, 1.2f, 4, true), (s.DiskAnnConfigs[0].MaxDegree, s.DiskAnnConfigs[0].Alpha, s.DiskAnnConfigs[0].BeamWidth, s.DiskAnnConfigs[0].Ready));
        Assert.Equal(((byte)1, 4096L, (byte)2), (s.TierConfigs[0].Tier, s.TierConfigs[0].MaxAnnResidentBytes, s.TierConfigs[0].WarmupPolicy));
        Assert.Equal((10UL, (uint?)0, ("cat", 0.5f)), (s.SparsePoints[0].PointId, s.SparsePoints[0].CollectionId, s.SparsePoints[0].Terms[0]));
        VectorTenantEntry tenant = Assert.Single(s.Tenants);
        Assert.Equal(("acme", 1024L, 10.5, 2048L, 60_000L, 4), (tenant.Name, tenant.MaxRamBytes, tenant.MaxQps, tenant.MaxStorageBytes, tenant.DefaultTtlMilliseconds, tenant.MaxConcurrentOps));
        Assert.Equal((7u, 0u), Assert.Single(s.TenantBindings));
        Assert.Equal((11UL, 1_800_000_000_000L, (uint?)1), (s.TtlEntries[0].PointId, s.TtlEntries[0].ExpiresAtUnixMilliseconds, s.TtlEntries[0].CollectionId));
    }

    [Fact]
    public void EncodeRefusesPointsThatDoNotMatchTheCatalog()
    {
        // TryEncode checks every point against the catalog: an unknown collection id, or a float
        // count unlike the collection's dimensions, fails with a message naming the point.
        Assert.Equal("Point 12 references unknown collection_id 2.", Message(Encode([new(12, 2, [1f])])));
        Assert.Equal("Point 12 dimensions 3 != collection 'docs' dimensions 2.", Message(Encode([new(12, 0, [1f, 2f, 3f])])));
    }

    [Fact]
    public void DecodeRefusesAHeaderCountThatDoesNotMatchItsRegion()
    {
        byte[] image = Value(Encode(Points));
        // Byte 88 lies in the header's point_count; writing 3 there turns the stored 2 into 3
        // while the point region still holds two records, so decode compares them and fails.
        image[88] = 3;

        Assert.Equal("Header point_count 3 does not match point region 2.", Message(VectorPrimaryImage.TryDecode(image)));
    }

    [Fact]
    public void DecodeRefusesARegionPastTheEndOfTheFile()
    {
        byte[] image = Value(Encode(Points));
        int pointLength = VectorPointRegionCodec.Encode(Points).Length;

        // In this image the point region ends exactly at the end of the file, so dropping the last
        // byte puts its end one past the file length; for a 600-byte image with a 40-byte region
        // the message reads [560,600) and 599.
        Assert.Equal($"point region [{image.Length - pointLength},{image.Length}) is outside file length {image.Length - 1}.", Message(VectorPrimaryImage.TryDecode(image[..^1])));
    }

    [Fact]
    public void DecodesARevisionOneImageWhoseRecordsCarryNoCollectionId()
    {
        // Revision-1 records are the revision-2 ones without their u32 collection_id.
        byte[] catalog = VectorCatalogCodec.Encode(Collections);
        byte[] points = VectorPointRegionCodec.Encode(Points);
        byte[] payload = WithoutCollectionId(VectorPayloadRegionCodec.Encode([], [new(10, [VectorPayloadCell.FromBoolean("b", true)])]), 16);
        byte[] sparse = WithoutCollectionId(VectorSparseRegionCodec.Encode([new(10, [("t", 1f)])]), 12);
        byte[] ttl = WithoutCollectionId(VectorTtlRegionCodec.Encode([new(11, 99)]), 12);
        byte[] image = [.. new byte[512], .. catalog, .. points, .. payload, .. sparse, .. ttl];
        // Start of the payload region: after the 512 header bytes, the catalog and the points.
        ulong at = 512 + (ulong)(catalog.Length + points.Length);
        VectorFileHeader.WriteV1(
            image, 512, (ulong)catalog.Length, 512 + (ulong)catalog.Length, (ulong)points.Length, 2, 2,
            at, (ulong)payload.Length,
            sparseRegionOffset: at + (ulong)payload.Length, sparseRegionByteLength: (ulong)sparse.Length,
            ttlRegionOffset: at + (ulong)(payload.Length + sparse.Length), ttlRegionByteLength: (ulong)ttl.Length);
        // WriteV1 writes revision 2, so the u16 revision at offset 10 is overwritten with 1 to
        // make the header declare the older format.
        BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(10), 1);

        VectorPrimaryImage.Snapshot s = Value(VectorPrimaryImage.TryDecode(image));

        Assert.Equal(1, s.Header.FormatRevision);
        // Revision-1 records carry no collection id, so the decoded CollectionId is null rather
        // than 0.
        Assert.Equal((10UL, (uint?)null, true), (s.Payloads[0].PointId, s.Payloads[0].CollectionId, s.Payloads[0].Cells[0].Boolean));
        Assert.Equal((10UL, (uint?)null, ("t", 1f)), (s.SparsePoints[0].PointId, s.SparsePoints[0].CollectionId, s.SparsePoints[0].Terms[0]));
        Assert.Equal((11UL, 99L, (uint?)null), (s.TtlEntries[0].PointId, s.TtlEntries[0].ExpiresAtUnixMilliseconds, s.TtlEntries[0].CollectionId));
    }

    /// <summary>
    /// Drops the four bytes at `at` to `at + 4`, the u32 collection_id of the single record; with
    /// at 16 it keeps bytes 0–15 and resumes at byte 20.
    /// </summary>
    private static byte[] WithoutCollectionId(byte[] region, int at) => [.. region[..at], .. region[(at + 4)..]];
}
