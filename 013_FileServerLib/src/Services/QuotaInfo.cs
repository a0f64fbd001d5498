/*
 * Carries a user's quota limits and where they came from, plus optional usage figures, percentages
 * and a note.
 */
namespace FileServerLib.Services;

public sealed record QuotaInfo(
    string Username,
    bool Applicable,
    string RootPath,
    long QuotaBytes,
    long QuotaFiles,
    string Source,
    long? UsedBytes,
    long? UsedFiles,
    double? PercentBytes,
    double? PercentFiles,
    string Note,
    long? MobileBytes = null,
    long? MobileFiles = null);
