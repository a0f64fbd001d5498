using Jalvolor.TunnelPools;

namespace Jalvolor.TunnelPools.Tests;

public class BackendPoolTests
{
    sealed class ManualClock : TimeProvider
    {
        public long Ticks;
        public override long GetTimestamp() => Ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public void Advance(TimeSpan by) => Ticks += by.Ticks;
    }

    static readonly Guid A = Guid.Parse("00000000-0000-0000-0000-00000000000a"), B = Guid.Parse("00000000-0000-0000-0000-00000000000b");

    internal static PoolDefinition Pool(PoolAlgorithm algorithm, int protocol = 3, params BackendDefinition[] backends) => new()
    {
        TunnelId = Guid.NewGuid(), Version = 1, ProtocolType = protocol, Algorithm = algorithm,
        Backends = backends.Length > 0 ? backends :
        [
            new() { BackendId = A, UserTokenId = 1, Name = "a", LocalHost = "127.0.0.1", LocalPort = 80, Priority = 2 },
            new() { BackendId = B, UserTokenId = 2, Name = "b", LocalHost = "127.0.0.1", LocalPort = 80, Priority = 1 },
        ]
    };

    static void Up(BackendPool pool, Guid id, long sequence = 1)
    {
        var generation = Guid.NewGuid();
        Assert.True(pool.Register(new BackendRegistration(id, generation, pool.Version, 1)));
        Assert.True(pool.Observe(new BackendHealthReport(id, generation, sequence, true)));
    }

    [Fact]
    public void RoundRobinAlternatesAndHealthLeaseExpires()
    {
        var clock = new ManualClock();
        var pool = new BackendPool(Pool(PoolAlgorithm.RoundRobin), clock);
        Assert.Null(pool.TryAcquire()); // registered nowhere yet
        Up(pool, A); Up(pool, B);
        using var first = pool.TryAcquire(); using var second = pool.TryAcquire(); using var third = pool.TryAcquire();
        Assert.Equal([A, B, A], new[] { first!.BackendId, second!.BackendId, third!.BackendId });
        Assert.Equal(2, pool.GetStatus().Single(s => s.BackendId == A).ActiveConnections);
        clock.Advance(TimeSpan.FromSeconds(31));
        Assert.Null(pool.TryAcquire());
        Assert.All(pool.GetStatus(), s => Assert.Equal(BackendHealth.Unknown, s.Health));
    }

    [Fact]
    public void FailoverPrefersLowestPriorityAndNewGenerationRetiresLeases()
    {
        var pool = new BackendPool(Pool(PoolAlgorithm.Failover));
        Up(pool, A); Up(pool, B);
        var lease = pool.TryAcquire()!;
        Assert.Equal(B, lease.BackendId);
        Assert.True(lease.IsCurrentAndReady);
        // A newer epoch of B replaces the entry: the old lease is no longer current, traffic fails over to A.
        Assert.True(pool.Register(new BackendRegistration(B, Guid.NewGuid(), pool.Version, 2)));
        Assert.False(lease.IsCurrentAndReady);
        Assert.Equal(A, pool.TryAcquire()!.BackendId);
        // An older epoch is refused.
        Assert.False(pool.Register(new BackendRegistration(B, Guid.NewGuid(), pool.Version, 1)));
    }

    [Fact]
    public void ValidationRejectsBadTargets()
    {
        Assert.Empty(PoolValidation.Validate(Pool(PoolAlgorithm.RoundRobin)));
        var errors = PoolValidation.Validate(Pool(PoolAlgorithm.Single, 3,
            new BackendDefinition { BackendId = A, UserTokenId = 1, Name = "a", LocalHost = "http://x/", LocalPort = 0 },
            new BackendDefinition { BackendId = A, UserTokenId = 1, Name = "b", LocalHost = "h", LocalPort = 1 }));
        Assert.Contains("Each target needs a unique identity.", errors);
        Assert.Contains("Enter a local IP address or hostname, without a scheme or path.", errors);
        Assert.Contains("Local port must be between 1 and 65535.", errors);
        Assert.Contains("Single target mode requires exactly one enabled target.", errors);
        Assert.Contains("Target kind does not match the tunnel protocol.",
            PoolValidation.Validate(Pool(PoolAlgorithm.RoundRobin, 6)));
        Assert.Throws<ArgumentException>(() => new BackendPool(Pool(PoolAlgorithm.RoundRobin) with { Version = 0 }));
    }

    [Fact]
    public void LegacyProfiles()
    {
        Assert.Equal(SelectionUnit.Backend, ProtocolProfile.FromLegacyProtocol(5, isSftp: true).Selection);
        Assert.Equal(SelectionUnit.HttpRequest, ProtocolProfile.FromLegacyProtocol(5).Selection);
        Assert.Equal(new ProtocolProfile(BackendTargetKind.ProxyEgress, SelectionUnit.ConnectionAndFlow, false, true, false),
            ProtocolProfile.FromLegacyProtocol(14));
        Assert.Throws<ArgumentOutOfRangeException>(() => ProtocolProfile.FromLegacyProtocol(26));
    }

    [Fact]
    public void FlowBindingsStickUntilIdle()
    {
        var clock = new ManualClock();
        var pool = new BackendPool(Pool(PoolAlgorithm.RoundRobin), clock, TimeSpan.FromHours(1));
        Up(pool, A); Up(pool, B);
        using var flows = new FlowBindings<string>(pool, TimeSpan.FromSeconds(10), clock: clock);
        var bound = flows.GetOrAdd("flow")!.Value;
        Assert.Equal(bound, flows.GetOrAdd("flow"));
        Assert.True(flows.AcceptResponse("flow", bound.Id, bound.Generation));
        Assert.False(flows.AcceptResponse("flow", bound.Id, Guid.NewGuid()));
        clock.Advance(TimeSpan.FromSeconds(10));
        Assert.Equal(1, flows.Expire());
        Assert.All(pool.GetStatus(), s => Assert.Equal(0, s.ActiveConnections));
    }
}
