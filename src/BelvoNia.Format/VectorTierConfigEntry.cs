/*
 * Immutable per-collection record holding a tier byte, a maximum ANN resident byte count and a
 * warmup-policy byte, each stored exactly as passed to the constructor, without validation.
 */
namespace BelvoNia.Format;

/// <summary>A per-collection tier configuration record (REQ-VEC-009 / REQ-VEC-TIER-009).</summary>
public sealed class VectorTierConfigEntry
{
    public VectorTierConfigEntry(uint collectionId, byte tier, long maxAnnResidentBytes, byte warmupPolicy)
    {
        CollectionId = collectionId;
        Tier = tier;
        MaxAnnResidentBytes = maxAnnResidentBytes;
        WarmupPolicy = warmupPolicy;
    }

    public uint CollectionId { get; }

    public byte Tier { get; }

    public long MaxAnnResidentBytes { get; }

    public byte WarmupPolicy { get; }
}
