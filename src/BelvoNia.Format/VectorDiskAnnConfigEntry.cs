/*
 * Holds one collection's DiskANN settings as read-only values that the constructor sets without
 * checking them; HasPq is true whenever Subspaces is positive, so zero or a negative value makes
 * it false.
 */
namespace BelvoNia.Format;

/// <summary>DiskANN configuration for one collection.</summary>
public sealed class VectorDiskAnnConfigEntry
{
    public VectorDiskAnnConfigEntry(
        uint collectionId,
        int maxDegree,
        float alpha,
        int beamWidth,
        int subspaces,
        int codebookSize,
        bool ready)
    {
        CollectionId = collectionId;
        MaxDegree = maxDegree;
        Alpha = alpha;
        BeamWidth = beamWidth;
        Subspaces = subspaces;
        CodebookSize = codebookSize;
        Ready = ready;
    }

    public uint CollectionId { get; }

    public int MaxDegree { get; }

    public float Alpha { get; }

    public int BeamWidth { get; }

    public int Subspaces { get; }

    public int CodebookSize { get; }

    public bool Ready { get; }

    public bool HasPq => Subspaces > 0;
}
