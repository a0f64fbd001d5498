/*
 * Records hold a file's stored SHA-256 baseline with its size and times, and the outcome of
 * checking a file against that baseline.
 */
namespace FileServerLib.Services;

public sealed record ContentHashEntry(
    string Path,
    long Size,
    DateTime ModifiedUtc,
    string Sha256,
    DateTime HashedAtUtc,
    DateTime VerifiedAtUtc);

public enum HashVerifyOutcome
{
    Ok,
    Changed,
    Mismatch,
    Missing,
    NoBaseline,
    NotEligible,
    Busy
}

public sealed record HashVerifyResult(HashVerifyOutcome Outcome, ContentHashEntry Entry, string ActualSha256);
