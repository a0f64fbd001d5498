namespace SNIAndYarp.Services;
using System;
using System.Collections.Generic;

// Lifetime state of certificate orders for one domain. A successful attempt
// is forgotten once it has been reported; a failed one is kept with its
// retry time and failure count.
internal sealed record CertificateAttempt(
    long DomainId,
    List<string> Domains,
    string Phase,
    string Error = null,
    DateTimeOffset? RetryAt = null,
    int Failures = 0)
{
    /// <summary>
    /// Only the two provider phases count as running; "failed" and "ready" do not, so these never
    /// block a new attempt.
    /// </summary>
    public bool Running => Phase is "zerossl" or "letsencrypt";
}
