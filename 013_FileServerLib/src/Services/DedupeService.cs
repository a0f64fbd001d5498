/*
 * Finds duplicate files and visually similar photos under a base path, and deletes chosen copies
 * after checking them again. ScanDuplicates narrows files in stages. It counts sizes over two
 * directory walks, takes a cheap sampled fingerprint of large same-size groups, then uses full
 * SHA-256 hashes from the shared content index, all under a time budget linked to the caller's
 * token. ScanSimilar gathers images, reuses cached perceptual hashes, computes the rest under the
 * same kind of budget and clusters them greedily around anchor images. Both scans page their
 * sorted output by Offset and Limit, and ResolveAsync runs one delete request at a time,
 * re-verifying the kept file and each target just before its delete callback.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using FileServerLib.Models;

namespace FileServerLib.Services;

/// <summary>
/// Of its own fields, only the fingerprint cache and the resolve gate change after construction;
/// everything else a scan builds lives in locals.
/// </summary>
public sealed class DedupeService
{
    /// <summary>
    /// Upper bound on files counted past the size filter in a scan; crossing it stops the walk and
    /// marks the result truncated.
    /// </summary>
    public const int MaxScanFiles = 1_000_000;
    /// <summary>
    /// Cap on the candidate list; reaching it also sets Truncated.
    /// </summary>
    private const int MaxCandidateFiles = 300_000;
    private const int MaxResolveItems = 1000;
    /// <summary>
    /// Same-size groups below 256 KiB skip the sampled fingerprint and go straight to full hashing.
    /// </summary>
    private const long FingerprintMinSize = 256 * 1024;
    /// <summary>
    /// Bytes read at each of the three sample positions of a fingerprint.
    /// </summary>
    private const int FingerprintSlice = 16 * 1024;
    /// <summary>
    /// Depth limit handed to every directory walk.
    /// </summary>
    private const int MaxDepth = 64;

    private readonly ContentHashIndex _hashes;
    private readonly PerceptualHashService _images;
    private readonly StorageRouter _router;
    /// <summary>
    /// Lets one resolve run at a time across all callers of this instance.
    /// </summary>
    private readonly SemaphoreSlim _resolveGate = new(1, 1);
    /// <summary>
    /// Keyed by relative path; a cached digest is reused only while size and modification ticks
    /// still match the walked file.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Size, long MtimeTicks, string? Digest)> _fingerprints =
        new(IndexScope.PathComparer);

    public DedupeService(ContentHashIndex hashes, PerceptualHashService images, StorageRouter router)
    {
        _hashes = hashes;
        _images = images;
        _router = router;
    }

    /// <summary>
    /// Copies the router's roots into a list so one scan or resolve works against a single
    /// snapshot.
    /// </summary>
    private IReadOnlyList<string> Roots => _router.AllRoots.ToList();

    /// <summary>
    /// True when any '/'-separated segment of the base is a directory name the index skips; both
    /// scans then return an empty, complete result.
    /// </summary>
    private static bool IsHiddenBase(string basePath) =>
        basePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(IndexScope.IsSkippedDirectoryName);

    /// <summary>
    /// Builds the prune predicate for directory walks, where true means skip. A directory is
    /// skipped when it is another user's private area or when the optional visibility callback
    /// returns false; a null callback prunes nothing. Answers are memoized per relative path, and a
    /// new cache is made for each scan.
    /// </summary>
    private Func<string, bool> DirectoryFilter(DedupeScanOptions options)
    {
        Dictionary<string, bool> cache = new(IndexScope.PathComparer);
        return relative =>
        {
            if (!cache.TryGetValue(relative, out bool skip))
            {
                skip = IndexScope.IsForeignPrivate(relative, options.User)
                       || options.IsDirectoryVisible?.Invoke(relative) == false;
                cache[relative] = skip;
            }
            return skip;
        };
    }

    /// <summary>
    /// Produces a page of duplicate groups. Each pass shrinks the set handed to the next, so only
    /// files sharing a size reach full hashing, and for large files they must also share a sampled
    /// fingerprint. Work left undone when the budget runs out is reported as pending rather than
    /// waited for.
    /// </summary>
    public DuplicateScanResult ScanDuplicates(DedupeScanOptions options, CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        IReadOnlyList<string> roots = Roots;
        string basePath = options.BasePath;
        // Returned as is when the base itself is hidden or lies in another user's private area.
        DuplicateScanResult empty = new()
        {
            Path = basePath, MinSizeBytes = options.MinSizeBytes, Complete = true,
            Limit = options.Limit, Offset = options.Offset
        };
        if (IsHiddenBase(basePath) || IndexScope.IsForeignPrivate(basePath, options.User)) return empty;
        Func<string, bool> prune = DirectoryFilter(options);

        // Pass 1: size only (metadata) — groups are items sharing a byte-exact size
        Dictionary<long, int> sizeCounts = new();
        long scanned = 0;
        bool truncated = false;
        // The first walk only tallies sizes, so the second walk can keep just the files whose size
        // occurs at least twice.
        foreach (IndexScope.WalkedFile file in IndexScope.EnumerateFiles(roots, basePath, true, MaxDepth,
                     prune, cancellationToken))
        {
            if (file.Size < options.MinSizeBytes) continue;
            // scanned counts files at or above MinSizeBytes, not every file walked.
            if (++scanned > MaxScanFiles) { truncated = true; break; }
            sizeCounts[file.Size] = sizeCounts.GetValueOrDefault(file.Size) + 1;
        }

        List<Candidate> candidates = new();
        foreach (IndexScope.WalkedFile file in IndexScope.EnumerateFiles(roots, basePath, true, MaxDepth,
                     prune, cancellationToken))
        {
            if (file.Size < options.MinSizeBytes) continue;
            // Sizes were counted before the visibility check, so a size seen twice may end with
            // only one visible file; the grouping below drops such singletons.
            if (!sizeCounts.TryGetValue(file.Size, out int count) || count < 2) continue;
            if (!options.IsVisible(file.Relative)) continue;
            if (candidates.Count >= MaxCandidateFiles) { truncated = true; break; }
            candidates.Add(new Candidate(file.Relative, file.FullPath, file.Size, file.MtimeTicks));
        }

        // Ordered by potential waste, size times (count minus one). Three 1 MB files give 2 MB and
        // come before two 1.5 MB files giving 1.5 MB, so the budget is spent first where the most
        // space could be reclaimed.
        var sizeGroups = candidates
            .GroupBy(c => c.Size)
            .Where(g => g.Count() >= 2)
            .OrderByDescending(g => g.Key * (g.Count() - 1L))
            .Select(g => g.ToList())
            .ToList();

        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The budget token cancels after options.Budget or when the caller cancels; only the first
        // case is treated as a partial result.
        budget.CancelAfter(options.Budget);

        // Pass 2: cheap fingerprint splits same-size groups before any expensive hashing
        List<List<Candidate>> hashGroups = new();
        int unfingerprinted = 0;
        for (int groupIndex = 0; groupIndex < sizeGroups.Count; groupIndex++)
        {
            List<Candidate> group = sizeGroups[groupIndex];
            // Small groups are passed on whole and left to full hashing.
            if (group[0].Size < FingerprintMinSize) { hashGroups.Add(group); continue; }
            Dictionary<string, List<Candidate>> fingerprints = new();
            bool completed = true;
            foreach (Candidate candidate in group)
            {
                // Checked before each file, so a group is either fully fingerprinted or abandoned.
                if (budget.IsCancellationRequested) { completed = false; break; }
                string? digest = Fingerprint(candidate);
                // A file that could not be opened, or whose length no longer matches the walk,
                // drops out of the scan here.
                if (digest == null) continue;
                if (!fingerprints.TryGetValue(digest, out List<Candidate>? match)) fingerprints[digest] = match = new List<Candidate>();
                match.Add(candidate);
            }
            if (!completed)
            {
                // The abandoned group and every later one are counted as pending; none of their
                // files reach hashing.
                for (; groupIndex < sizeGroups.Count; groupIndex++)
                    unfingerprinted += sizeGroups[groupIndex].Count;
                break;
            }
            // Only fingerprint buckets with two or more files can hold duplicates.
            foreach (List<Candidate> subset in fingerprints.Values.Where(l => l.Count >= 2))
                hashGroups.Add(subset);
        }

        // Pass 3: full content hashing within the budget (paused by the governor)
        List<Candidate> needHash = new();
        // Files already in the content index are not hashed again; the rest are hashed with two
        // workers.
        foreach (List<Candidate> group in hashGroups)
            foreach (Candidate candidate in group)
                if (!_hashes.TryGet(candidate.Relative, out _)) needHash.Add(candidate);

        try
        {
            // Distinct removes repeated candidates by value equality of the record struct.
            Parallel.ForEach(needHash.Distinct(), new ParallelOptions
            {
                MaxDegreeOfParallelism = 2,
                CancellationToken = budget.Token
            }, (candidate, state) =>
            {
                // When the shared governor reports a pause, the loop stops taking new items; files
                // left unhashed are counted as pending below.
                if (_hashes.Governor.IsPaused()) { state.Stop(); return; }
                _hashes.GetOrCompute(candidate.Relative, budget.Token);
            });
        }
        catch (Exception ex) when (IsCancellation(ex) && !cancellationToken.IsCancellationRequested)
        {
            // budget reached; report what is done
        }

        // Groups by full digest using whatever the index holds now, whether it was computed in
        // this run or earlier.
        List<DuplicateGroup> computed = new();
        int pending = unfingerprinted;
        int hashed = 0;
        foreach (List<Candidate> group in hashGroups)
        {
            Dictionary<string, List<(Candidate File, ContentHashEntry Entry)>> byDigest = new();
            foreach (Candidate candidate in group)
            {
                // A file still without a hash is passed to Enqueue on the index and makes the
                // result incomplete.
                if (!_hashes.TryGet(candidate.Relative, out ContentHashEntry? entry))
                {
                    pending++;
                    _hashes.Enqueue(candidate.Relative);
                    continue;
                }
                hashed++;
                if (!byDigest.TryGetValue(entry.Sha256, out var bucket)) byDigest[entry.Sha256] = bucket = new();
                bucket.Add((candidate, entry));
            }
            foreach (var pair in byDigest.Where(p => p.Value.Count >= 2))
            {
                // Size comes from the hash entry, and wasted bytes count every copy but one: four
                // copies of 10 MB report 30 MB.
                long size = pair.Value[0].Entry.Size;
                computed.Add(new DuplicateGroup
                {
                    Hash = pair.Key,
                    Size = size,
                    WastedBytes = size * (pair.Value.Count - 1),
                    Files = pair.Value.OrderBy(v => v.File.Relative, StringComparer.OrdinalIgnoreCase)
                        .Select(v => new DuplicateFile
                        {
                            Path = v.File.Relative, Name = Path.GetFileName(v.File.Relative),
                            Size = size, ModifiedUtc = v.Entry.ModifiedUtc
                        }).ToList()
                });
            }
        }

        // Hash breaks ties so paging over equal waste keeps a stable order between calls.
        computed = computed.OrderByDescending(g => g.WastedBytes).ThenBy(g => g.Hash, StringComparer.Ordinal).ToList();
        int offset = Math.Max(0, options.Offset);
        // Limit is held to 1 through 500, so a request for 0 still returns one group; a negative
        // offset starts at 0.
        int limit = Math.Clamp(options.Limit, 1, 500);
        // Totals cover all groups and only Groups is paged; Complete needs both no pending files
        // and no truncation.
        return new DuplicateScanResult
        {
            Path = basePath, MinSizeBytes = options.MinSizeBytes,
            ScannedFiles = scanned, CandidateFiles = candidates.Count,
            HashedFiles = hashed, PendingFiles = pending,
            Complete = pending == 0 && !truncated, Truncated = truncated,
            TotalGroups = computed.Count,
            TotalDuplicateFiles = computed.Sum(g => g.Count),
            TotalWastedBytes = computed.Sum(g => g.WastedBytes),
            Offset = offset, Limit = limit,
            ElapsedMs = stopwatch.ElapsedMilliseconds,
            Groups = computed.Skip(offset).Take(limit).ToList()
        };
    }

    /// <summary>
    /// Parallel.ForEach can surface cancellation directly or wrapped in an AggregateException; the
    /// wrapped form counts only if every inner exception is a cancellation.
    /// </summary>
    private static bool IsCancellation(Exception ex) =>
        ex is OperationCanceledException ||
        (ex is AggregateException aggregate && aggregate.InnerExceptions.All(e => e is OperationCanceledException));

    /// <summary>
    /// Returns the cached digest when the walked size and modification ticks match the cached
    /// entry, otherwise computes a new one. Null results are not cached, so a file that failed to
    /// read is tried again on the next scan.
    /// </summary>
    private string? Fingerprint(Candidate candidate)
    {
        if (_fingerprints.TryGetValue(candidate.Relative, out var cached) &&
            cached.Size == candidate.Size && cached.MtimeTicks == candidate.MtimeTicks)
            return cached.Digest;

        string? digest = ComputeFingerprint(candidate);
        if (digest != null)
        {
            // Bounds the cache by emptying it completely once it holds more than 200,000 paths.
            if (_fingerprints.Count > 200_000) _fingerprints.Clear();
            _fingerprints[candidate.Relative] = (candidate.Size, candidate.MtimeTicks, digest);
        }
        return digest;
    }

    /// <summary>
    /// Samples a file instead of reading it all, taking SHA-256 over the 8-byte size followed by 16
    /// KiB at the start, middle and end. For a 1,000,000-byte file the reads start at 0, 491,808
    /// and 983,616. Equal fingerprints only mean the files may match; full hashing decides.
    /// </summary>
    private static string? ComputeFingerprint(Candidate candidate)
    {
        try
        {
            using FileStream stream = new(candidate.Full, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.RandomAccess);
            // A length that differs from the walk means the file changed, and null keeps it out of
            // grouping.
            if (stream.Length != candidate.Size) return null;
            using IncrementalHash incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Mixing in the size keeps files of different sizes from sharing a fingerprint.
            incremental.AppendData(BitConverter.GetBytes(candidate.Size));
            byte[] buffer = new byte[FingerprintSlice];
            long[] positions = [0, Math.Max(0, candidate.Size / 2 - FingerprintSlice / 2), Math.Max(0, candidate.Size - FingerprintSlice)];
            foreach (long position in positions)
            {
                stream.Position = position;
                int read = stream.Read(buffer, 0, buffer.Length);
                // Only the bytes actually read are hashed, so a short read does not mix in
                // leftover buffer contents.
                incremental.AppendData(buffer, 0, read);
            }
            return Convert.ToHexString(incremental.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Finds clusters of images whose perceptual hashes lie within Threshold bits of a cluster's
    /// first image. Unlike the duplicate scan it walks once, checking the image extension and size
    /// before counting a file as scanned.
    /// </summary>
    public SimilarScanResult ScanSimilar(DedupeScanOptions options, CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        IReadOnlyList<string> roots = Roots;
        string basePath = options.BasePath;
        // Threshold is held to 0 through 16 bits of Hamming distance.
        int threshold = Math.Clamp(options.Threshold, 0, 16);
        SimilarScanResult empty = new()
        {
            Path = basePath, Threshold = threshold, Complete = true,
            Limit = options.Limit, Offset = options.Offset
        };
        if (IsHiddenBase(basePath) || IndexScope.IsForeignPrivate(basePath, options.User)) return empty;
        Func<string, bool> prune = DirectoryFilter(options);

        List<Candidate> images = new();
        long scanned = 0;
        bool truncated = false;
        foreach (IndexScope.WalkedFile file in IndexScope.EnumerateFiles(roots, basePath, true, MaxDepth,
                     prune, cancellationToken))
        {
            if (!PerceptualHashService.IsImagePath(file.Relative)) continue;
            if (file.Size < options.MinSizeBytes) continue;
            if (++scanned > MaxScanFiles) { truncated = true; break; }
            if (!options.IsVisible(file.Relative)) continue;
            if (images.Count >= MaxCandidateFiles) { truncated = true; break; }
            images.Add(new Candidate(file.Relative, file.FullPath, file.Size, file.MtimeTicks));
        }

        // Sorting by path keeps the clustering order the same from run to run over the same files,
        // and with it the anchor choice and cluster ids.
        images.Sort((a, b) => string.Compare(a.Relative, b.Relative, StringComparison.OrdinalIgnoreCase));

        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(options.Budget);
        ConcurrentDictionary<string, ImageHash> results = new(IndexScope.PathComparer);
        List<Candidate> needHash = new();
        foreach (Candidate image in images)
        {
            // Cached hashes are looked up by path, size and modification ticks, so an edited image
            // is hashed again.
            if (_images.TryGetCached(image.Relative, image.Size, image.MtimeTicks, out ImageHash cached))
                results[image.Relative] = cached;
            else
                needHash.Add(image);
        }
        try
        {
            Parallel.ForEach(needHash, new ParallelOptions
            {
                MaxDegreeOfParallelism = 2,
                CancellationToken = budget.Token
            }, (image, state) =>
            {
                // Same pause handling as the duplicate scan; images not reached stay absent from
                // results and count as pending.
                if (_images.Governor.IsPaused()) { state.Stop(); return; }
                results[image.Relative] = _images.GetOrCompute(image.Relative, image.Full, image.Size,
                    image.MtimeTicks);
            });
        }
        catch (Exception ex) when (IsCancellation(ex) && !cancellationToken.IsCancellationRequested)
        {
            // budget reached; report what is done
        }

        int undecodable = 0, tooLarge = 0;
        List<(Candidate File, ImageHash Hash)> hashedItems = new();
        foreach (Candidate image in images)
        {
            // Entries with any other status are neither clustered nor counted in either tally.
            if (!results.TryGetValue(image.Relative, out ImageHash hash)) continue;
            switch (hash.Status)
            {
                case ImageHashStatus.Ok: hashedItems.Add((image, hash)); break;
                case ImageHashStatus.Undecodable: undecodable++; break;
                case ImageHashStatus.TooLarge: tooLarge++; break;
            }
        }
        // Undecodable and too-large images have entries in results, so they count as hashed, not
        // pending.
        int pending = images.Count - results.Count;

        // Only successfully hashed images take part in clustering.
        List<ClusterBuilder> raw = Cluster(hashedItems, threshold);

        // Id is the cluster's first member, which is its anchor; clusters are ordered by member
        // count, then by total bytes.
        List<SimilarCluster> clusters = raw
            .Select(c => new SimilarCluster
            {
                Id = c.Members[0].File.Relative,
                TotalBytes = c.Members.Sum(m => m.File.Size),
                Images = c.Members.Select(m => new SimilarImage
                {
                    Path = m.File.Relative, Name = Path.GetFileName(m.File.Relative),
                    Size = m.File.Size, ModifiedUtc = new DateTime(m.File.MtimeTicks, DateTimeKind.Utc),
                    Distance = m.Distance
                }).ToList()
            })
            .OrderByDescending(c => c.Count).ThenByDescending(c => c.TotalBytes)
            .ToList();

        int offset = Math.Max(0, options.Offset);
        // Limit is held to 1 through 200 here.
        int limit = Math.Clamp(options.Limit, 1, 200);
        return new SimilarScanResult
        {
            Path = basePath, Threshold = threshold,
            ScannedFiles = scanned, HashedImages = results.Count, PendingImages = pending,
            Undecodable = undecodable, TooLarge = tooLarge,
            Complete = pending == 0 && !truncated, Truncated = truncated,
            TotalClusters = clusters.Count,
            TotalImagesInClusters = clusters.Sum(c => c.Count),
            Offset = offset, Limit = limit,
            ElapsedMs = stopwatch.ElapsedMilliseconds,
            Clusters = clusters.Skip(offset).Take(limit).ToList()
        };
    }

    /// <summary>
    /// Greedy single pass: each image joins the nearest existing anchor within threshold, or else
    /// becomes a new anchor. Members are compared only with anchors, never with each other, so two
    /// members of one cluster can be up to twice the threshold apart. Clusters left with one member
    /// are dropped at the end.
    /// </summary>
    private static List<ClusterBuilder> Cluster(List<(Candidate File, ImageHash Hash)> items, int threshold)
    {
        // Treats a hash with four or fewer set bits as flat. Two non-flat hashes are always
        // compatible; if either is flat, their mean bytes must differ by at most 24, so two flat
        // hashes with far-apart means do not cluster.
        bool Compatible(ulong a, byte meanA, ulong b, byte meanB)
        {
            bool aFlat = System.Numerics.BitOperations.PopCount(a) <= 4;
            bool bFlat = System.Numerics.BitOperations.PopCount(b) <= 4;
            return (!aFlat && !bFlat) || Math.Abs(meanA - meanB) <= 24;
        }
        List<ClusterBuilder> clusters = new();
        Dictionary<ulong, int> anchorByHash = new();

        // Splitting the 64-bit hash into threshold+1 parts means, by pigeonhole, that two hashes
        // differing in at most threshold bits agree exactly on at least one part. Lookups by part
        // therefore find every anchor close enough to count.
        int sliceCount = threshold + 1;
        // Returns bits begin through end-1. With threshold 6 there are seven parts: bits 0-8,
        // 9-17, 18-26 and so on up to 54-63, each 9 or 10 wide. With threshold 0 the single part
        // spans all 64 bits, and the width check returns the hash whole because C# takes a shift
        // by 64 as a shift by 0, which would give an empty mask.
        ulong Slice(ulong hash, int index)
        {
            int begin = index * 64 / sliceCount;
            int end = (index + 1) * 64 / sliceCount;
            int width = end - begin;
            return width >= 64 ? hash : ((hash >> begin) & ((1UL << width) - 1));
        }
        // Maps a (part index, part value) pair to the indexes of anchors having that part.
        Dictionary<(int Index, ulong Value), List<int>> buckets = new();

        foreach ((Candidate file, ImageHash hash) in items)
        {
            int best = -1;
            int bestDistance = int.MaxValue;
            // A hash already used by an anchor is taken at distance 0 without searching buckets,
            // as long as the two are compatible.
            if (anchorByHash.TryGetValue(hash.Hash, out int exact) &&
                Compatible(hash.Hash, hash.Mean, clusters[exact].AnchorHash, clusters[exact].AnchorMean))
            {
                best = exact;
                bestDistance = 0;
            }
            else
            {
                // An anchor can turn up in several buckets; the set makes each one measured once.
                HashSet<int> considered = new();
                for (int index = 0; index < sliceCount; index++)
                {
                    if (!buckets.TryGetValue((index, Slice(hash.Hash, index)), out List<int>? anchors)) continue;
                    foreach (int anchor in anchors)
                    {
                        if (!considered.Add(anchor)) continue;
                        ClusterBuilder candidate = clusters[anchor];
                        int distance = PerceptualHashService.Distance(hash.Hash, candidate.AnchorHash);
                        // Only a strictly smaller distance wins, so on ties the first anchor found
                        // stays.
                        if (distance <= threshold && distance < bestDistance &&
                            Compatible(hash.Hash, hash.Mean, candidate.AnchorHash, candidate.AnchorMean))
                        {
                            best = anchor;
                            bestDistance = distance;
                        }
                    }
                }
            }
            if (best >= 0)
            {
                clusters[best].Members.Add((file, bestDistance));
                continue;
            }
            // A new cluster records the image's hash and mean as its anchor and holds the image
            // itself at distance 0.
            ClusterBuilder created = new() { AnchorHash = hash.Hash, AnchorMean = hash.Mean };
            created.Members.Add((file, 0));
            clusters.Add(created);
            int index2 = clusters.Count - 1;
            // TryAdd keeps the first anchor for a given hash; a later anchor with the same hash
            // can be reached only through the buckets.
            anchorByHash.TryAdd(hash.Hash, index2);
            // Registers the new anchor under each of its parts so later images can find it.
            for (int index = 0; index < sliceCount; index++)
                (buckets.TryGetValue((index, Slice(hash.Hash, index)), out List<int>? list) ? list : buckets[(index, Slice(hash.Hash, index))] = new List<int>()).Add(index2);
        }
        return clusters.Where(c => c.Members.Count >= 2).ToList();
    }

    /// <summary>Removes selected copies after re-verifying the keeper and every target.</summary>
    public async Task<ResolveResult> ResolveAsync(string keepPath,
        IReadOnlyList<string> deletePaths, string? expectedSha256, User user,
        Func<string, bool> deleteFile, CancellationToken cancellationToken,
        bool similarPhotos = false, int similarThreshold = 6)
    {
        // Waits up to 30 seconds for the gate; on timeout nothing is done and the result carries
        // status 429. Cancellation during the wait throws before the gate is taken, so the release
        // below only runs after a successful wait.
        if (!await _resolveGate.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken))
            return new ResolveResult { Keep = keepPath, Aborted = true, AbortStatus = 429, AbortReason = "Another delete operation is running; try again in a moment." };
        try
        {
            // The checks and deletes run on a pool thread, and the gate stays held until they
            // finish.
            return await Task.Run(() => ResolveCore(keepPath, deletePaths, expectedSha256, user, deleteFile,
                cancellationToken, similarPhotos, similarThreshold), cancellationToken);
        }
        finally
        {
            _resolveGate.Release();
        }
    }

    /// <summary>
    /// Validates the request and verifies the kept file, then handles each requested path in order,
    /// adding one ResolveItem per path it reaches. Aborts return before anything is deleted;
    /// problems with a single path are recorded and the loop moves on.
    /// </summary>
    private ResolveResult ResolveCore(string keepPath,
        IReadOnlyList<string> deletePaths, string? expectedSha256, User user,
        Func<string, bool> deleteFile, CancellationToken cancellationToken,
        bool similarPhotos, int similarThreshold)
    {
        ResolveResult Abort(int status, string reason) => new()
        {
            Keep = keepPath, Aborted = true, AbortStatus = status, AbortReason = reason
        };

        // Empty requests and requests for more than 1000 paths are refused with status 400.
        if (deletePaths.Count == 0) return Abort(400, "Nothing to delete.");
        if (deletePaths.Count > MaxResolveItems) return Abort(400, $"At most {MaxResolveItems} files can be removed at once.");
        IReadOnlyList<string> roots = Roots;

        // The keep path gets 403 if it is ineligible, another user's private file or inside the
        // vault, and 404 if it does not resolve to a file.
        if (!IndexScope.IsEligiblePath(keepPath) || IndexScope.IsForeignPrivate(keepPath, user))
            return Abort(403, "The file to keep is not available.");
        string? keepFull = IndexScope.ResolveFile(roots, keepPath);
        if (keepFull == null) return Abort(404, "The file to keep no longer exists. Nothing was deleted.");
        if (IndexScope.IsInsideVault(keepFull, roots)) return Abort(403, "The file to keep is not available.");

        // Hashes the kept file again. Mismatch with its recorded hash and Missing abort; Ok,
        // Changed and NoBaseline go on with the fresh hash; any other outcome aborts with 409.
        HashVerifyResult verify = _hashes.Verify(keepPath, cancellationToken);
        switch (verify.Outcome)
        {
            case HashVerifyOutcome.Mismatch:
                return Abort(409, "The file to keep no longer matches its recorded content (possible disk corruption). Nothing was deleted.");
            case HashVerifyOutcome.Missing:
                return Abort(404, "The file to keep no longer exists. Nothing was deleted.");
            case HashVerifyOutcome.Ok:
            case HashVerifyOutcome.Changed:
            case HashVerifyOutcome.NoBaseline:
                break;
            default:
                return Abort(409, "The file to keep could not be read reliably (it may be changing). Nothing was deleted.");
        }
        string keepSha = verify.ActualSha256;
        // When the caller passes the hash seen during the scan, the kept file must still have it,
        // compared without regard to hex letter case.
        if (!string.IsNullOrEmpty(expectedSha256) &&
            !expectedSha256.Equals(keepSha, StringComparison.OrdinalIgnoreCase))
            return Abort(409, "The file to keep has changed since the scan. Scan again. Nothing was deleted.");

        // Size and write time taken now are the baseline that each later path rechecks before its
        // delete.
        FileInfo keepInfo = new(keepFull);
        long keepStatSize = keepInfo.Length;
        long keepStatMtime = keepInfo.LastWriteTimeUtc.Ticks;

        ImageHash keepHash = default;
        // The default threshold 6 gives 12 bits, and 16 or more gives 32. Two members of one
        // cluster are each within the threshold of its anchor, so they are at most twice the
        // threshold apart, which this limit accepts.
        int distanceLimit = Math.Min(32, 2 * Math.Clamp(similarThreshold, 0, 16));
        if (similarPhotos)
        {
            if (!PerceptualHashService.IsImagePath(keepPath))
                return Abort(400, "The file to keep is not a photo.");
            keepHash = _images.GetOrCompute(keepPath, keepFull, keepStatSize, keepStatMtime);
            if (keepHash.Status != ImageHashStatus.Ok) return Abort(409, "The photo to keep could not be read. Nothing was deleted.");
        }

        List<ResolveItem> items = new();
        // Seeded with the keep path, so naming the kept file is caught by the same repeat check
        // and reported with its own reason.
        HashSet<string> seenThisCall = new(IndexScope.PathComparer) { keepPath };
        string keepFullNormalized = Path.GetFullPath(keepFull);
        foreach (string requested in deletePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!seenThisCall.Add(requested))
            {
                items.Add(new ResolveItem { Path = requested, Reason = requested.Equals(keepPath, StringComparison.OrdinalIgnoreCase) ? "This is the file that is kept." : "Listed twice." });
                continue;
            }
            if (!IndexScope.IsEligiblePath(requested) || IndexScope.IsForeignPrivate(requested, user))
            {
                items.Add(new ResolveItem { Path = requested, Reason = "Not available." });
                continue;
            }
            string? full = IndexScope.ResolveFile(roots, requested);
            if (full == null)
            {
                items.Add(new ResolveItem { Path = requested, Reason = "The file no longer exists." });
                continue;
            }
            if (IndexScope.IsInsideVault(full, roots))
            {
                items.Add(new ResolveItem { Path = requested, Reason = "Not available." });
                continue;
            }
            // Different relative paths can resolve to the same physical file; comparing normalized
            // full paths catches that case.
            if (string.Equals(Path.GetFullPath(full), keepFullNormalized, StorageRouter.PathComparison))
            {
                items.Add(new ResolveItem { Path = requested, Reason = "This is the same file as the one that is kept." });
                continue;
            }
            long baseSize;
            long baseMtime;
            // Photo mode compares by appearance, not bytes, so the baseline size and time come
            // from a stat taken here.
            if (similarPhotos)
            {
                try
                {
                    // FileInfo.Length throws FileNotFoundException, an IOException, when the file
                    // is gone, which lands in the catch below.
                    FileInfo initialInfo = new(full);
                    baseSize = initialInfo.Length;
                    baseMtime = initialInfo.LastWriteTimeUtc.Ticks;
                }
                catch (IOException)
                {
                    items.Add(new ResolveItem { Path = requested, Reason = "The file could not be read." });
                    continue;
                }

                if (!PerceptualHashService.IsImagePath(requested))
                {
                    items.Add(new ResolveItem { Path = requested, Size = baseSize, Reason = "This is not a photo." });
                    continue;
                }

                // The candidate must still hash cleanly and lie within distanceLimit of the kept
                // photo's hash.
                ImageHash candidateHash = _images.GetOrCompute(requested, full, baseSize, baseMtime);
                bool photoMatches = candidateHash.Status == ImageHashStatus.Ok &&
                                    PerceptualHashService.Distance(candidateHash.Hash, keepHash.Hash) <= distanceLimit;
                if (!photoMatches)
                {
                    items.Add(new ResolveItem
                    {
                        Path = requested,
                        Size = baseSize,
                        Reason = "The photo no longer looks like the one that is kept (it changed since the scan).",
                    });
                    continue;
                }
            }
            else
            {
                // Exact mode: the target's SHA-256 must equal the kept file's fresh hash, and the
                // entry's size and time become the baseline.
                ContentHashEntry? entry = _hashes.GetOrCompute(requested, cancellationToken);
                if (entry == null) { items.Add(new ResolveItem { Path = requested, Reason = "The file could not be read." }); continue; }
                if (!entry.Sha256.Equals(keepSha, StringComparison.Ordinal))
                {
                    items.Add(new ResolveItem { Path = requested, Size = entry.Size, Reason = "The content differs from the file that is kept (it changed since the scan)." });
                    continue;
                }
                baseSize = entry.Size;
                baseMtime = entry.ModifiedUtc.Ticks;
            }

            // Last checks right before deleting. If the kept file changed, the loop stops and
            // later paths get no item at all; a changed target is only skipped.
            try
            {
                FileInfo keepNow = new(keepFull);
                if (!keepNow.Exists || keepNow.Length != keepStatSize || keepNow.LastWriteTimeUtc.Ticks != keepStatMtime)
                    { items.Add(new ResolveItem { Path = requested, Reason = "The file that is kept changed meanwhile." }); break; }

                FileInfo targetNow = new(full);
                if (targetNow.Length != baseSize || targetNow.LastWriteTimeUtc.Ticks != baseMtime)
                    { items.Add(new ResolveItem { Path = requested, Reason = "The file changed meanwhile." }); continue; }
            }
            catch (IOException)
            {
                items.Add(new ResolveItem { Path = requested, Reason = "The file could not be read." });
                continue;
            }

            bool deleted;
            // The delete is the caller's callback. A false return is reported as a failed delete,
            // and only IO and access exceptions are caught, so others propagate out of the
            // resolve.
            try { deleted = deleteFile(requested); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                items.Add(new ResolveItem { Path = requested, Size = baseSize, Reason = "Could not delete: " + ex.Message });
                continue;
            }
            items.Add(new ResolveItem
            {
                Path = requested, Deleted = deleted, Size = baseSize,
                Reason = deleted ? null : "Could not delete."
            });
            // After a delete, the path is invalidated in the content index and reported as changed
            // to the image service.
            if (deleted)
            {
                _hashes.Invalidate(requested);
                _images.NotifyFileChanged(requested);
            }
        }
        // Returns the kept file's verified hash with one item for each path handled.
        return new ResolveResult { Keep = keepPath, KeepSha256 = keepSha, Items = items };
    }

    /// <summary>
    /// Value equality over all four fields is what lets Distinct drop repeated candidates.
    /// </summary>
    private readonly record struct Candidate(string Relative, string Full, long Size, long MtimeTicks);

    /// <summary>
    /// Members holds each image with its Hamming distance to the anchor, and the anchor hash and
    /// mean are those of the first member.
    /// </summary>
    private sealed class ClusterBuilder
    {
        public List<(Candidate File, int Distance)> Members { get; } = new();
        public ulong AnchorHash;
        public byte AnchorMean;
    }
}
