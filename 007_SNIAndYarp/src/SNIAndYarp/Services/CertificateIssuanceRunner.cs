/*
 * Runs certificate orders per domain id and keeps at most one running attempt per id in a
 * concurrent dictionary. RunAsync claims the id's slot, tries the primary provider and then any
 * fallback, each under its own deadline, and reports every phase through the changed callback. On
 * success the entry is removed. On failure a failed record with a backed-off retry time is stored,
 * which DueRetries later returns once that time has passed.
 */
namespace SNIAndYarp.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

// Guarded issuance. The work is a provider call plus installation, bounded by
// a total time limit per provider. When an attempt fails, it becomes due
// again once its backoff passes.
internal sealed class CertificateIssuanceRunner
{
    private readonly TimeSpan _providerTimeout;
    private readonly TimeSpan _retryDelay;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<long, CertificateAttempt> _attempts = new();

    // Internal seams so the lifecycle can be exercised on a test clock and
    // with short durations; production sets none of these.
    internal CertificateIssuanceRunner(TimeSpan? providerTimeout = null, TimeSpan? retryDelay = null, TimeProvider time = null)
    {
        _providerTimeout = providerTimeout ?? TimeSpan.FromMinutes(2);
        _retryDelay = retryDelay ?? TimeSpan.FromMinutes(5);
        _time = time ?? TimeProvider.System;
    }

    internal CertificateAttempt Get(long id) => _attempts.GetValueOrDefault(id);

    internal IEnumerable<CertificateAttempt> DueRetries()
    {
        // ToArray takes a snapshot, so callers can run or forget attempts while going through the
        // result.
        return _attempts.Values.Where(a => !a.Running && a.RetryAt is { } at && at <= _time.GetUtcNow()).ToArray();
    }

    /// <summary>
    /// Removes the entry only if the stored record still equals this one, so a newer attempt for
    /// the id is kept.
    /// </summary>
    internal void Forget(CertificateAttempt attempt) => _attempts.TryRemove(new KeyValuePair<long, CertificateAttempt>(attempt.DomainId, attempt));

    internal async Task RunAsync(
        long id,
        List<string> domains,
        bool force,
        Func<CancellationToken, Task> primary,
        Func<CancellationToken, Task> fallback,
        Action<CertificateAttempt> changed)
    {
        var attempt = new CertificateAttempt(id, [.. domains], Phase: "zerossl");
        while (true)
        {
            // Skips the call if an attempt is running, or if a failed one is not yet due, unless
            // force is set.
            if (_attempts.TryGetValue(id, out var current)
                && (current.Running || (!force && current.RetryAt is { } at && at > _time.GetUtcNow())))
            {
                return;
            }
            // The failure count carries over, so backoff keeps growing across attempts.
            attempt = attempt with { Failures = current?.Failures ?? 0 };
            // Works as compare-and-swap; if another caller changed the entry first, the loop reads
            // it again.
            if (current is null ? _attempts.TryAdd(id, attempt) : _attempts.TryUpdate(id, attempt, current))
            {
                break;
            }
        }
        string error = null;
        try
        {
            changed(attempt);
            error = await RunProviderAsync(primary, "ZeroSSL");
            if (error is not null && fallback is not null)
            {
                attempt = attempt with { Phase = "letsencrypt", Error = error };
                // This call owns the slot, so a plain overwrite is enough here.
                _attempts[id] = attempt;
                changed(attempt);
                var fallbackError = await RunProviderAsync(fallback, "Let's Encrypt");
                error = fallbackError is null ? null : $"{error}; {fallbackError}";
            }
        }
        catch (Exception e) { error = $"Certificate workflow failed ({e.GetType().Name})."; }
        finally
        {
            if (error is null)
            {
                // The entry is removed even if the callback throws.
                try { changed(attempt with { Phase = "ready", Error = null }); }
                finally { _attempts.TryRemove(id, out _); }
            }
            else
            {
                // Doubles per earlier failure up to 2^4. With 5 minutes: 5, 10, 20, 40, then 80,
                // which is capped to 60.
                var delay = TimeSpan.FromTicks((long)Math.Min(_retryDelay.Ticks * Math.Pow(2, Math.Min(attempt.Failures, 4)), TimeSpan.FromHours(1).Ticks));
                attempt = attempt with { Phase = "failed", Error = error, RetryAt = _time.GetUtcNow() + delay, Failures = attempt.Failures + 1 };
                // The failed record is stored even if the callback throws.
                try { changed(attempt); }
                finally { _attempts[id] = attempt; }
            }
        }
    }

    private async Task<string> RunProviderAsync(Func<CancellationToken, Task> operation, string provider)
    {
        // The timer runs on the injected TimeProvider, so a test clock can expire it.
        using var deadline = new CancellationTokenSource(_providerTimeout, _time);
        try
        {
            await operation(deadline.Token);
            // An operation that ignores the token but finishes late still counts as a timeout.
            deadline.Token.ThrowIfCancellationRequested();
            return null;
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            // Only this deadline's cancellation gets here; any other cancellation is reported by
            // its type name.
            return $"{provider}: total time limit ({_providerTimeout.TotalSeconds:0}s) exceeded.";
        }
        // Only provider exceptions carry their message; any other failure is
        // reported by its type name.
        catch (CertificateProviderException e) { return $"{provider}: {e.Message}"; }
        catch (Exception e) { return $"{provider}: {e.GetType().Name}"; }
    }
}
