/*
 * Encodes and decodes the tenant region, which has three sections in a fixed order. The first is a
 * u32 tenant count followed by tenant records: u32 ID, u16 name length, UTF-8 name, then i64 max
 * RAM, f64 max QPS and i64 max storage. The second is a u32 binding count followed by (tenant,
 * collection) u32 pairs. The third is a trailer: a u32 count, then per tenant its ID, an i64
 * default TTL and an i32 concurrency cap. TryDecode runs TryReadTenants, TryReadBindings and
 * TryReadOptionalTtlTrailer in that order, sharing one ref offset. Tenants are first built with
 * TTL and cap 0, and the trailer step then rebuilds them with its values matched by tenant ID.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace BelvoNia.Format;

/// <summary>Encodes and decodes the tenants region of REQ-VEC-005.</summary>
public static class VectorTenantRegionCodec
{
    /// <summary>Encodes the tenants section followed by the tenant → collection bindings.</summary>
    public static byte[] Encode(IReadOnlyList<VectorTenantEntry> tenants, IReadOnlyList<(uint TenantId, uint CollectionId)> bindings)
    {
        ArgumentNullException.ThrowIfNull(tenants);
        ArgumentNullException.ThrowIfNull(bindings);
        using var stream = new MemoryStream();
        // The scratch holds 16 bytes, while the widest single field written is 8 bytes.
        Span<byte> scratch = stackalloc byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], (uint)tenants.Count);
        stream.Write(scratch[..4]);
        foreach (var tenant in tenants)
        {
            WriteTenant(stream, tenant, scratch);
        }

        // Bindings are written as given, with no check that their tenant IDs appear in the tenant
        // list.
        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], (uint)bindings.Count);
        stream.Write(scratch[..4]);
        foreach (var binding in bindings)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], binding.TenantId);
            stream.Write(scratch[..4]);
            BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], binding.CollectionId);
            stream.Write(scratch[..4]);
        }

        // REQ-VEC-TTL-002/004: optional per-tenant TTL/concurrency trailer. Engines without TTL
        // support ignore this trailing section (the count is read AFTER the binding count, so the
        // existing wire format up to that point stays byte-identical to v0.5.8).
        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], (uint)tenants.Count);
        // Encode always writes the 16-byte trailer form, with one entry per tenant in list order.
        stream.Write(scratch[..4]);
        foreach (var tenant in tenants)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], tenant.TenantId);
            stream.Write(scratch[..4]);
            BinaryPrimitives.WriteInt64LittleEndian(scratch[..8], tenant.DefaultTtlMilliseconds);
            stream.Write(scratch[..8]);
            BinaryPrimitives.WriteInt32LittleEndian(scratch[..4], tenant.MaxConcurrentOps);
            stream.Write(scratch[..4]);
        }

        return stream.ToArray();
    }

    /// <summary>Decodes the tenants region into tenant records and bindings.</summary>
    public static Result<(ImmutableArray<VectorTenantEntry> Tenants, ImmutableArray<(uint TenantId, uint CollectionId)> Bindings)> TryDecode(ReadOnlySpan<byte> region)
    {
        if (region.Length < 4)
        {
            return Result.Error<(ImmutableArray<VectorTenantEntry>, ImmutableArray<(uint, uint)>)>(VectorErrors.Format("Tenant region truncated."));
        }

        var tenantCount = BinaryPrimitives.ReadUInt32LittleEndian(region[..4]);
        var offset = 4;
        // The tenants parsed here carry TTL 0 and cap 0 until the trailer step replaces them.
        var tenantsRead = TryReadTenants(region, tenantCount, ref offset);
        if (!tenantsRead.IsSuccess(out var parsedTenants, out var error))
        {
            return Result.Error<(ImmutableArray<VectorTenantEntry>, ImmutableArray<(uint, uint)>)>(error);
        }

        // The bindings start right after the last tenant record, which is why the tenants must be
        // read first.
        var bindingsRead = TryReadBindings(region, ref offset);
        if (!bindingsRead.IsSuccess(out var bindings, out var bindingsError))
        {
            return Result.Error<(ImmutableArray<VectorTenantEntry>, ImmutableArray<(uint, uint)>)>(bindingsError);
        }

        // Optional per-tenant TTL/concurrency trailer (REQ-VEC-TTL-*). Decodes into an overlay
        // map; when absent, every tenant carries 0/0 (the v0.5.8 wire format byte-for-byte).
        var ttlRead = TryReadOptionalTtlTrailer(region, parsedTenants, ref offset);
        if (!ttlRead.IsSuccess(out var tenants, out var ttlError))
        {
            return Result.Error<(ImmutableArray<VectorTenantEntry>, ImmutableArray<(uint, uint)>)>(ttlError);
        }

        // This check comes after the optional trailer, so bytes are rejected only if they remain
        // once every section has been read.
        if (offset != region.Length)
        {
            return Result.Error<(ImmutableArray<VectorTenantEntry>, ImmutableArray<(uint, uint)>)>(
                VectorErrors.Format($"Tenant region has {region.Length - offset} trailing byte(s)."));
        }

        return Result.Success((tenants, bindings));
    }

    private static void WriteTenant(MemoryStream ms, VectorTenantEntry tenant, Span<byte> scratch)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(scratch[..4], tenant.TenantId);
        ms.Write(scratch[..4]);
        var name = Encoding.UTF8.GetBytes(tenant.Name);
        // The name length prefix is the UTF-8 byte count, so a 3-character name can have a prefix
        // above 3.
        BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], (ushort)name.Length);
        ms.Write(scratch[..2]);
        ms.Write(name);
        BinaryPrimitives.WriteInt64LittleEndian(scratch[..8], tenant.MaxRamBytes);
        ms.Write(scratch[..8]);
        BinaryPrimitives.WriteDoubleLittleEndian(scratch[..8], tenant.MaxQps);
        ms.Write(scratch[..8]);
        BinaryPrimitives.WriteInt64LittleEndian(scratch[..8], tenant.MaxStorageBytes);
        ms.Write(scratch[..8]);
    }

    private static Result<ImmutableArray<VectorTenantEntry>> TryReadTenants(
        ReadOnlySpan<byte> region,
        uint tenantCount,
        ref int offset)
    {
        // 30 bytes is the smallest tenant record (4 + 2 + 8 + 8 + 8 with an empty name) and caps
        // the preallocation. Math.Max keeps the remaining byte count non-negative before the
        // unsigned cast.
        var builder = ImmutableArray.CreateBuilder<VectorTenantEntry>(
            (int)Math.Min(tenantCount, (uint)Math.Max(0, region.Length - offset) / 30u));
        for (uint i = 0; i < tenantCount; i++)
        {
            var read = TryReadTenant(region, ref offset, i);
            if (!read.IsSuccess(out var tenant, out var error))
            {
                return Result.Error<ImmutableArray<VectorTenantEntry>>(error);
            }

            builder.Add(tenant);
        }

        return Result.Success(builder.ToImmutable());
    }

    private static Result<VectorTenantEntry> TryReadTenant(ReadOnlySpan<byte> region, ref int offset, uint index)
    {
        // Only the ID and the name length are checked here, because the name's length must be
        // known before the rest of the record can be bounds-checked.
        if (offset + 4 + 2 > region.Length)
        {
            return Result.Error<VectorTenantEntry>(VectorErrors.Format($"Tenant entry {index} truncated."));
        }

        var tenantId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(region.Slice(offset, 2));
        offset += 2;
        // The name and the three 8-byte limits are checked in one test, so no field is read from a
        // partial record.
        if (offset + nameLength + 8 + 8 + 8 > region.Length)
        {
            return Result.Error<VectorTenantEntry>(VectorErrors.Format($"Tenant entry {index} payload truncated."));
        }

        var name = Encoding.UTF8.GetString(region.Slice(offset, nameLength));
        offset += nameLength;
        var maxRam = BinaryPrimitives.ReadInt64LittleEndian(region.Slice(offset, 8));
        offset += 8;
        var maxQps = BinaryPrimitives.ReadDoubleLittleEndian(region.Slice(offset, 8));
        offset += 8;
        var maxStorage = BinaryPrimitives.ReadInt64LittleEndian(region.Slice(offset, 8));
        offset += 8;
        // TTL/concurrency default to 0 here; the optional trailer (REQ-VEC-TTL-*) populates the
        // record afterwards via TryReadOptionalTtlTrailer.
        return Result.Success(new VectorTenantEntry(tenantId, name, maxRam, maxQps, maxStorage));
    }

    private static Result<ImmutableArray<(uint TenantId, uint CollectionId)>> TryReadBindings(ReadOnlySpan<byte> region, ref int offset)
    {
        if (offset + 4 > region.Length)
        {
            return Result.Error<ImmutableArray<(uint, uint)>>(VectorErrors.Format("Tenant region truncated at binding count."));
        }

        var bindingCount = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        // Each binding is 8 bytes, which caps the preallocation against a corrupt count.
        var bindingsBuilder = ImmutableArray.CreateBuilder<(uint TenantId, uint CollectionId)>(
            (int)Math.Min(bindingCount, (uint)(region.Length - offset) / 8u));
        for (uint j = 0; j < bindingCount; j++)
        {
            // Each pair is checked before it is read, so a region that ends partway through fails
            // on that binding.
            if (offset + 8 > region.Length)
            {
                return Result.Error<ImmutableArray<(uint, uint)>>(VectorErrors.Format($"Tenant binding {j} truncated."));
            }

            var tenantId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            var collectionId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            bindingsBuilder.Add((tenantId, collectionId));
        }

        return Result.Success(bindingsBuilder.ToImmutable());
    }

    // REQ-VEC-TTL-002/004: optional per-tenant TTL/concurrency trailer. Engines without TTL
    // support ignore this trailing section (the count is read AFTER the binding count, so the
    // existing wire format up to that point stays byte-identical to v0.5.8).
    private static Result<ImmutableArray<VectorTenantEntry>> TryReadOptionalTtlTrailer(
        ReadOnlySpan<byte> region,
        ImmutableArray<VectorTenantEntry> tenants,
        ref int offset)
    {
        // If the region ends exactly after the bindings, there is no trailer and the tenants are
        // returned unchanged with TTL and cap 0.
        if (offset == region.Length)
        {
            return Result.Success(tenants);
        }

        // One to three leftover bytes cannot hold the trailer count and are treated as a truncated
        // trailer.
        if (offset + 4 > region.Length)
        {
            return Result.Error<ImmutableArray<VectorTenantEntry>>(VectorErrors.Format("Tenant TTL trailer truncated."));
        }

        var count = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
        offset += 4;
        // The map is keyed by tenant ID, so if an ID appears twice in the trailer, its last entry
        // wins.
        var ttlByTenant = new Dictionary<uint, (long Ttl, int Cap)>();
        // Older v0.5.8-field-16 trailers carry only (tenant, default_ttl). Newer ones add
        // max_concurrent_ops. Detect via remaining bytes per entry.
        var bytesPerEntry = offset + (int)(count * 16) <= region.Length ? 16 : 12;
        // The entry width is chosen once for the whole trailer. For example, a count of 2 with 24
        // bytes left: 32 > 24, so 12-byte entries are used, both get cap 0, and the 24 bytes are
        // consumed exactly.
        for (uint i = 0; i < count; i++)
        {
            if (offset + bytesPerEntry > region.Length)
            {
                return Result.Error<ImmutableArray<VectorTenantEntry>>(
                    VectorErrors.Format($"Tenant TTL entry {i} truncated."));
            }

            var tenantId = BinaryPrimitives.ReadUInt32LittleEndian(region.Slice(offset, 4));
            offset += 4;
            var ttl = BinaryPrimitives.ReadInt64LittleEndian(region.Slice(offset, 8));
            offset += 8;
            var cap = 0;
            // In the 12-byte form there is no cap field, so the cap stays 0.
            if (bytesPerEntry == 16)
            {
                cap = BinaryPrimitives.ReadInt32LittleEndian(region.Slice(offset, 4));
                offset += 4;
            }

            ttlByTenant[tenantId] = (ttl, cap);
        }

        var builder = ImmutableArray.CreateBuilder<VectorTenantEntry>(tenants.Length);
        foreach (var tenant in tenants)
        {
            // A tenant without a trailer entry gets (0, 0) from the default tuple. Trailer entries
            // whose tenant ID is not in the list are dropped, and tenant order is preserved.
            var (ttl, cap) = ttlByTenant.GetValueOrDefault(tenant.TenantId);
            builder.Add(
                new VectorTenantEntry(
                    tenant.TenantId,
                    tenant.Name,
                    tenant.MaxRamBytes,
                    tenant.MaxQps,
                    tenant.MaxStorageBytes,
                    ttl,
                    cap));
        }

        return Result.Success(builder.ToImmutable());
    }
}
