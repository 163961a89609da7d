/*
 * Holds one collection's HNSW settings and packs its four boolean options into a single status
 * byte using the bit flags 1, 2, 4 and 8. PackStatus and UnpackStatus are inverses for byte values
 * 0–15.
 */
namespace BelvoNia.Format;

/// <summary>Serialized HNSW configuration for one collection.</summary>
public sealed class VectorHnswConfigEntry
{
    public const byte StatusReady = 1;

    public const byte StatusExtendCandidates = 2;

    public const byte StatusExtendPrune = 4;

    public const byte StatusKeepPruned = 8;

    public VectorHnswConfigEntry(
        uint collectionId,
        int m,
        int efConstruction,
        int efSearch,
        bool ready,
        bool extendCandidates = false,
        bool extendPrune = false,
        bool keepPrunedConnections = false)
    {
        CollectionId = collectionId;
        M = m;
        EfConstruction = efConstruction;
        EfSearch = efSearch;
        Ready = ready;
        ExtendCandidates = extendCandidates;
        ExtendPrune = extendPrune;
        KeepPrunedConnections = keepPrunedConnections;
    }

    public uint CollectionId { get; }

    public int M { get; }

    public int EfConstruction { get; }

    public int EfSearch { get; }

    public bool Ready { get; }

    public bool ExtendCandidates { get; }

    public bool ExtendPrune { get; }

    public bool KeepPrunedConnections { get; }

    public byte PackStatus()
    {
        // Each flag sets its own bit; for example, Ready with KeepPrunedConnections gives 1 | 8 =
        // 9.
        return (byte)((Ready ? StatusReady : 0) | (ExtendCandidates ? StatusExtendCandidates : 0) | (ExtendPrune ? StatusExtendPrune : 0) |
                       (KeepPrunedConnections ? StatusKeepPruned : 0));
    }

    /// <summary>
    /// Tests each of the four bits independently and ignores any higher bits, so status 25 unpacks
    /// the same as 9 (Ready and KeepPruned).
    /// </summary>
    public static (bool Ready, bool ExtendCandidates, bool ExtendPrune, bool KeepPruned)
        UnpackStatus(byte status) =>
        ((status & StatusReady) != 0, (status & StatusExtendCandidates) != 0, (status & StatusExtendPrune) != 0, (status & StatusKeepPruned) != 0);
}
