/*
 * Holds one page of an S3 object listing: keys, common prefixes, whether more pages follow, and
 * the token to fetch them.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Buffers.Text;
using System.Collections.Concurrent;

namespace FileServerLib.Services;

internal sealed record S3ListPage(
    List<string> Keys,
    List<string> CommonPrefixes,
    bool IsTruncated,
    string NextContinuationToken,
    Dictionary<string, long> Sizes = null);
