/*
 * Round-trips a small vector snapshot through a file: it encodes two collections, three points and
 * one titled payload to bytes, writes them to the path given as the only argument, reads and
 * decodes that file, then prints each collection and point. Usage, encode and decode failures
 * print to standard error and return 1.
 */
using BelvoNia.Format;
using Robotico.Result.Errors;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: BelvoNia.Format.Example <snapshot file>");
    return 1;
}

VectorCatalogEntry[] collections =
[
    new(0, "docs", 3, metric: 0),
    new(1, "images", 2, metric: 1),
];
// Each vector's length matches its collection's dimensions: three values for collection 0 and two
// for collection 1.
VectorPointRecord[] points =
[
    new(1, 0, [0.1f, 0.2f, 0.3f]),
    new(2, 0, [0.4f, 0.5f, 0.6f]),
    new(3, 1, [1f, 0f]),
];
VectorPayloadSchemaEntry[] schema = [new(0, "title", VectorPayloadKind.Utf8String)];
VectorPayloadRecord[] payloads = [new(1, [VectorPayloadCell.FromUtf8("title", "hello")], collectionId: 0)];

if (!VectorPrimaryImage.TryEncode(collections, points, schema, payloads, Array.Empty<(uint, string)>())
        .IsSuccess(out byte[] image, out IError? encodeError))
{
    Console.Error.WriteLine(encodeError.Message);
    return 1;
}

File.WriteAllBytes(args[0], image);
if (!VectorPrimaryImage.TryDecode(File.ReadAllBytes(args[0])).IsSuccess(out VectorPrimaryImage.Snapshot snapshot, out IError? decodeError))
{
    Console.Error.WriteLine(decodeError.Message);
    return 1;
}

foreach (VectorCatalogEntry collection in snapshot.Collections)
{
    Console.WriteLine($"collection {collection.CollectionId} '{collection.Name}' dimensions {collection.Dimensions}");
}

foreach (VectorPointRecord point in snapshot.Points)
{
    Console.WriteLine($"point {point.PointId} in collection {point.CollectionId}: [{string.Join(", ", point.Dense)}]");
}

return 0;
