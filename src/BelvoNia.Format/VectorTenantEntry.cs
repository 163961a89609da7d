namespace BelvoNia.Format;

/// <summary>A tenant registration record (REQ-VEC-005).</summary>
public sealed class VectorTenantEntry
{
    /// <summary>
    /// The last two parameters default to 0, which their properties document as "disabled" and "no
    /// extra per-tenant cap".
    /// </summary>
    public VectorTenantEntry(
        uint tenantId,
        string name,
        long maxRamBytes,
        double maxQps,
        long maxStorageBytes,
        long defaultTtlMilliseconds = 0,
        int maxConcurrentOps = 0)
    {
        // Values are stored as passed. No range or null check happens here.
        TenantId = tenantId;
        Name = name;
        MaxRamBytes = maxRamBytes;
        MaxQps = maxQps;
        MaxStorageBytes = maxStorageBytes;
        DefaultTtlMilliseconds = defaultTtlMilliseconds;
        MaxConcurrentOps = maxConcurrentOps;
    }

    public uint TenantId { get; }

    public string Name { get; }

    public long MaxRamBytes { get; }

    public double MaxQps { get; }

    /// <summary>Persisted storage ceiling.</summary>
    public long MaxStorageBytes { get; }

    /// <summary>Tenant-level default TTL (0 = disabled / no implicit expiry).</summary>
    public long DefaultTtlMilliseconds { get; }

    /// <summary>Per-tenant concurrent expiry-kernel ops cap (0 = no extra per-tenant cap).</summary>
    public int MaxConcurrentOps { get; }
}
