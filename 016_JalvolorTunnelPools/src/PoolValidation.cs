/*
 * Checks a pool definition and collects messages for the user instead of throwing, so an empty
 * list means the pool is valid. Pool-level fields are checked first. A failed protocol conversion
 * or a bad backend count returns early, because the per-target checks depend on both. Each target
 * is then checked for identity, token, matching kind, value ranges, endpoint shape and duplicates.
 * The number of enabled, non-draining targets is then checked against the chosen algorithm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Jalvolor.TunnelPools;

public static class PoolValidation
{
    public static IReadOnlyList<string> Validate(PoolDefinition pool)
    {
        var errors = new List<string>();
        if (pool.ContractVersion != PoolDefinition.CurrentContractVersion)
            errors.Add("Unsupported pool contract version.");
        if (pool.TunnelId == Guid.Empty) errors.Add("A tunnel identity is required.");
        if (pool.Version < 1) errors.Add("Configuration version must be positive.");
        // Rejects values cast from integers that match none of the declared members.
        if (!Enum.IsDefined(pool.Algorithm)) errors.Add("Select a supported distribution strategy.");
        // The range is inclusive, so both 10 and 3600 pass.
        if (pool.FlowIdleTimeoutSeconds is < 10 or > 3600)
            errors.Add("Flow idle timeout must be between 10 and 3600 seconds.");

        ProtocolProfile protocol;
        try
        {
            // Only ArgumentOutOfRangeException is caught. The profile supplies the target kind
            // that every backend must match.
            protocol = ProtocolProfile.FromLegacyProtocol(pool.ProtocolType, false);
        }
        catch (ArgumentOutOfRangeException)
        {
            errors.Add("Unsupported tunnel protocol.");
            return errors;
        }
        if (pool.Backends is null ||
            pool.Backends.Length is < 1 or > PoolDefinition.MaximumBackends)
        {
            errors.Add($"Configure between 1 and {PoolDefinition.MaximumBackends} targets.");
            return errors;
        }

        var ids = new HashSet<Guid>();
        var endpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var enabledAndAccepting = 0;
        foreach (var backend in pool.Backends)
        {
            if (backend is null)
            {
                errors.Add("A target cannot be empty.");
                continue;
            }
            // An empty identity and a repeated one share a message, and each repeat adds another
            // copy of it.
            if (backend.BackendId == Guid.Empty || !ids.Add(backend.BackendId))
                errors.Add("Each target needs a unique identity.");
            if (backend.UserTokenId <= 0) errors.Add("Select a device token for every target.");
            if (string.IsNullOrWhiteSpace(backend.Name) || backend.Name.Length > 80)
                errors.Add("Target names must contain 1–80 characters.");
            if (backend.TargetKind != protocol.TargetKind)
                errors.Add("Target kind does not match the tunnel protocol.");
            if (backend.Priority is < 0 or > 9999)
                errors.Add("Target priority must be between 0 and 9999.");
            if (backend.MaxConcurrentConnections is < 0 or > 1_000_000)
                errors.Add("Invalid target connection limit.");
            // A target is counted even if it has other errors.
            if (backend.Enabled && !backend.Draining) enabledAndAccepting++;

            if (backend.TargetKind is BackendTargetKind.LocalService)
            {
                if (!IsLocalHost(backend.LocalHost))
                    errors.Add("Enter a local IP address or hostname, without a scheme or path.");
                // A null port also fails this pattern.
                if (backend.LocalPort is not (>= 1 and <= 65535))
                    errors.Add("Local port must be between 1 and 65535.");
            }
            else if (backend.LocalHost is not null || backend.LocalPort is not null)
            {
                errors.Add("Proxy and managed-service targets inherit their service settings; they do not accept a local endpoint.");
            }

            // The key trims trailing dots and the set ignores case, so token 5, LocalService,
            // "DB.local." and port 80 collides with "db.local" on port 80 as
            // "5|LocalService|db.local|80".
            var endpoint = $"{backend.UserTokenId}|{backend.TargetKind}|{backend.LocalHost?.TrimEnd('.')}|{backend.LocalPort}";
            if (!endpoints.Add(endpoint)) errors.Add("The same device and endpoint cannot be added twice.");
        }

        if (enabledAndAccepting == 0) errors.Add("Keep at least one target enabled and accepting new traffic.");
        // Two enabled, accepting targets fail here even when both are otherwise valid.
        if (pool.Algorithm is PoolAlgorithm.Single && enabledAndAccepting != 1)
            errors.Add("Single target mode requires exactly one enabled target.");
        return errors;
    }

    public static bool IsLocalHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host) || host.Length > 253) return false;
        // Surrounding whitespace, '%' and slashes are rejected before parsing, so IPv6 zone
        // suffixes and anything that looks like a path cannot pass as a host.
        if (host != host.Trim() || host.Contains('%') || host.Contains('/') || host.Contains('\\')) return false;
        if (IPAddress.TryParse(host, out _)) return true;
        // IP literals were already accepted, so only syntactically valid DNS names get through
        // here.
        return Uri.CheckHostName(host) is UriHostNameType.Dns;
    }
}
