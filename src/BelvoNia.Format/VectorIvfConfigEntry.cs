namespace BelvoNia.Format;

/// <summary>Per-collection IVF config from the index region trailer.</summary>
public sealed class VectorIvfConfigEntry
{
    /// <summary>Constructs an IVF config entry.</summary>
    /// <param name="subspaces">PQ subspace count; 0 means IVF-flat.</param>
    /// <param name="residual">Residual-PQ flag.</param>
    /// <param name="ready">Host posting lists are authoritative for this collection.</param>
    public VectorIvfConfigEntry(uint collectionId, int nlist, int nprobe, int subspaces, int codebookSize, bool residual, bool ready)
    {
        // Values are stored exactly as passed, with no range or consistency checks, so any limits
        // on these counts are not enforced here.
        CollectionId = collectionId;
        Nlist = nlist;
        Nprobe = nprobe;
        // HasPq reads only this value, so any value of zero or below is treated as IVF-flat, not
        // just zero.
        Subspaces = subspaces;
        // This and Residual are kept even when Subspaces makes HasPq false.
        CodebookSize = codebookSize;
        Residual = residual;
        Ready = ready;
    }

    /// <summary>Interned collection id this IVF applies to.</summary>
    public uint CollectionId { get; }

    /// <summary>Centroid count.</summary>
    public int Nlist { get; }

    /// <summary>Centroids to probe at query time.</summary>
    public int Nprobe { get; }

    /// <summary>PQ subspace count; 0 = IVF-flat.</summary>
    public int Subspaces { get; }

    /// <summary>PQ code words per subspace.</summary>
    public int CodebookSize { get; }

    /// <summary>Residual-PQ flag.</summary>
    public bool Residual { get; }

    /// <summary>Host IVF stripe readiness.</summary>
    public bool Ready { get; }

    /// <summary>True when <see cref="Subspaces"/> &gt; 0 (IVF-PQ).</summary>
    public bool HasPq => Subspaces > 0;
}
