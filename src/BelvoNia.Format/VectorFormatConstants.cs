namespace BelvoNia.Format;

/// <summary>Fixed format constants from REQ-VEC-FMT-001.</summary>
public static class VectorFormatConstants
{
    public const string PrimaryMagicAscii = "MISHVECT1";

    // Revision 2 adds collection-scoped layout (REQ-VEC-SET-004C…D). Region codecs also
    // decode the revision-1 payload shapes when given that revision explicitly.
    public const uint FormatRevision = 2;

    /// <summary>
    /// Part of the fixed on-disk format, not a tunable size.
    /// </summary>
    public const int HeaderByteLength = 512;
}
