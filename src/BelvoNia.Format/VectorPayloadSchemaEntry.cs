/*
 * Describes one schema field (its collection, its name and its payload kind) as encoded in the
 * payload region.
 */
namespace BelvoNia.Format;

public sealed class VectorPayloadSchemaEntry
{
    public VectorPayloadSchemaEntry(uint collectionId, string fieldName, VectorPayloadKind kind)
    {
        CollectionId = collectionId;
        FieldName = fieldName;
        Kind = kind;
    }

    public uint CollectionId { get; }
    public string FieldName { get; }
    public VectorPayloadKind Kind { get; }
}
