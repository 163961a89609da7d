using System.Collections.Immutable;

namespace BelvoNia.Format;

/// <summary>A point's sparse-vector terms (REQ-VEC-004).</summary>
public sealed class VectorSparsePointRecord
{
    public VectorSparsePointRecord(ulong pointId, ImmutableArray<(string Term, float Weight)> terms, uint? collectionId = null)
    {
        PointId = pointId;
        // A default ImmutableArray throws when enumerated. Turning it into Empty means Terms
        // always has a usable Length, which may be zero.
        Terms = terms.IsDefault ? ImmutableArray<(string Term, float Weight)>.Empty : terms;
        CollectionId = collectionId;
    }

    public ulong PointId { get; }

    public ImmutableArray<(string Term, float Weight)> Terms { get; }

    /// <summary>Revision-2 collection scope; absent in revision-1 records (the collection 0 model).</summary>
    public uint? CollectionId { get; }
}
