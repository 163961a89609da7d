namespace BelvoNia.Format;

/// <summary>
/// On-disk payload-value kind tags from REQ-VEC-PAY-002. Distinct from the
/// engine's logical <c>VectorPayloadValueKind</c> (which lacks the DateTime
/// variant) so the format layer stays free of an engine reference.
/// </summary>
public enum VectorPayloadKind : byte
{
    /// <summary>
    /// These values are persisted tags. Numbering starts at 1, so 0 is not a defined kind.
    /// </summary>
    Utf8String = 1,

    Int64 = 2,

    Double = 3,

    Boolean = 4,

    DateTimeUnixMs = 5,

    Utf8StringArray = 6,

    Int64Array = 7,
}
