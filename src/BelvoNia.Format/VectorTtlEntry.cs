namespace BelvoNia.Format;

/// <summary>A per-point expiry record (REQ-VEC-TTL-006/007): logical point ID + absolute
/// expiry (Unix epoch milliseconds). A given collection has at most one live entry per point
/// ID; a re-upsert supersedes an earlier entry for the same point.</summary>
public sealed class VectorTtlEntry
{
    public VectorTtlEntry(ulong pointId, long expiresAtUnixMilliseconds, uint? collectionId = null)
    {
        PointId = pointId;
        // This is an absolute Unix-ms instant, not a remaining duration, so the stored value stays
        // the same whenever the entry is read.
        ExpiresAtUnixMilliseconds = expiresAtUnixMilliseconds;
        CollectionId = collectionId;
    }

    public ulong PointId { get; }

    public long ExpiresAtUnixMilliseconds { get; }

    /// <summary>Revision-2 collection scope; absent in revision-1 records (the collection 0 model).</summary>
    public uint? CollectionId { get; }
}
