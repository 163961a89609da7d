/*
 * Pairs a point id and collection id with a dense float vector, kept by reference; Dimensions is
 * that array's length.
 */
namespace BelvoNia.Format;

public sealed class VectorPointRecord
{
    public VectorPointRecord(ulong pointId, uint collectionId, float[] dense)
    {
        PointId = pointId;
        CollectionId = collectionId;
        Dense = dense;
    }

    public ulong PointId { get; }
    public uint CollectionId { get; }
    public float[] Dense { get; }
    public int Dimensions => Dense.Length;
}
