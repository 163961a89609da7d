/*
 * Holds one named payload value as a tagged union. Kind says which value property carries the
 * data, and each factory fills only that slot, leaving the others null, zero, false or empty.
 * DateTimeUnixMs shares the Int64 slot with Int64 and holds milliseconds there.
 */
using System.Collections.Immutable;

namespace BelvoNia.Format;

public sealed class VectorPayloadCell
{
    public VectorPayloadCell(
        string name,
        VectorPayloadKind kind,
        string? utf8,
        long i64,
        double f64,
        bool boolean,
        ImmutableArray<string> utf8Array = default,
        ImmutableArray<long> i64Array = default)
    {
        Name = name;
        Kind = kind;
        Utf8 = utf8;
        Int64 = i64;
        Double = f64;
        Boolean = boolean;
        // Default (uninitialised) arrays become Empty, so Length and enumeration work on Utf8Array
        // and Int64Array without an IsDefault check. The scalar factories rely on this by leaving
        // out the array arguments.
        Utf8Array = utf8Array.IsDefault ? ImmutableArray<string>.Empty : utf8Array;
        Int64Array = i64Array.IsDefault ? ImmutableArray<long>.Empty : i64Array;
    }

    public string Name { get; }
    public VectorPayloadKind Kind { get; }
    public string? Utf8 { get; }
    public long Int64 { get; }
    public double Double { get; }
    public bool Boolean { get; }
    public ImmutableArray<string> Utf8Array { get; }
    public ImmutableArray<long> Int64Array { get; }

    public static VectorPayloadCell FromUtf8(string name, string value) => new(name, VectorPayloadKind.Utf8String, value, 0, 0, false);
    public static VectorPayloadCell FromInt64(string name, long value) => new(name, VectorPayloadKind.Int64, null, value, 0, false);
    public static VectorPayloadCell FromDouble(string name, double value) => new(name, VectorPayloadKind.Double, null, 0, value, false);
    public static VectorPayloadCell FromBoolean(string name, bool value) => new(name, VectorPayloadKind.Boolean, null, 0, 0, value);
    public static VectorPayloadCell FromDateTimeUnixMs(string name, long unixMilliseconds) => new(name, VectorPayloadKind.DateTimeUnixMs, null, unixMilliseconds, 0, false);
    public static VectorPayloadCell FromUtf8Array(string name, ImmutableArray<string> values) => new(name, VectorPayloadKind.Utf8StringArray, null, 0, 0, false, values);
    public static VectorPayloadCell FromInt64Array(string name, ImmutableArray<long> values) => new(name, VectorPayloadKind.Int64Array, null, 0, 0, false, default, values);
}
