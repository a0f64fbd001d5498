/*
 * Finds a runnable ffmpeg executable and, when none is found, downloads and unpacks a build for
 * the current OS and CPU. It then runs ffmpeg to make JPEG thumbnails and to read media durations.
 * Two job limiters, one for thumbnails and one for transcodes, each pair a counter and a FIFO
 * queue of waiters behind their own lock. Acquiring a slot returns a disposable lease whose
 * Dispose hands the slot to the next waiter or frees it. Thumbnail requests from the byte-array
 * and buffer wrappers all end in GenerateThumbnailFileWithErrorAsync: it picks seek times from the
 * parsed duration, runs ffmpeg once per seek, rejects dark frames, and falls back to an in-memory
 * extractor. Download progress lives in one shared DownloadStatus instance that callers only ever
 * receive as copies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Globalization;

namespace FileServerLib.Services
{
    /// <summary>
    /// Each instance holds the cached executable path, which is revalidated and refreshed lazily,
    /// plus the two slot limiters whose state is declared below.
    /// </summary>
    public class FfmpegService
    {
        /// <summary>
        /// Raised synchronously on whichever thread is doing the work, including the background
        /// download task, so handlers must not assume the caller's thread.
        /// </summary>
        public event EventHandler<string>? LogMessage;
        /// <summary>
        /// Pixel width cap used both in the ffmpeg scale filter (the smaller of this and the source
        /// width) and by the in-memory fallback extractor, so both paths keep thumbnails at most
        /// 960 pixels wide.
        /// </summary>
        private const int ThumbnailMaxWidth = 960;

        private readonly string _executableDirectory;
        /// <summary>
        /// Cached executable location, either an absolute path or a bare name that process start
        /// resolves through PATH; rewritten after a download and whenever
        /// ResolveInstalledFfmpegPath finds the cached value no longer runs.
        /// </summary>
        private string? _ffmpegPath;
        private readonly object _thumbnailSlotLock = new();
        /// <summary>
        /// Waiters are queued in arrival order, and a waiter's task is completed only after its
        /// slot has already been counted for it, so the awakened caller never touches the counter
        /// itself.
        /// </summary>
        private readonly Queue<TaskCompletionSource<bool>> _thumbnailWaiters = new();
        private readonly object _transcodeSlotLock = new();
        private readonly Queue<TaskCompletionSource<bool>> _transcodeWaiters = new();
        /// <summary>
        /// The defaults (two thumbnail jobs, one transcode job) stay in force until
        /// ConfigureThumbnailExecution is called; the active counters include slots handed straight
        /// to dequeued waiters.
        /// </summary>
        private int _maxConcurrentThumbnailJobs = 2;
        private int _activeThumbnailJobs;
        private int _maxConcurrentTranscodeJobs = 1;
        private int _activeTranscodeJobs;

        /// <summary>
        /// Holds a single entry under DOWNLOAD_KEY; the background download mutates that same
        /// instance in place while GetDownloadStatus reads it, which is why status reads return
        /// clones.
        /// </summary>
        private readonly ConcurrentDictionary<string, DownloadStatus> _downloadStatus = new();
        private const string DOWNLOAD_KEY = "ffmpeg";

        public FfmpegService()
        {
            _executableDirectory = AppContext.BaseDirectory;
            // Discovery runs in the constructor, so creating the service can start up to two
            // short-lived ffmpeg -version processes.
            _ffmpegPath = FindFfmpeg();
        }

        public int MaxConcurrentThumbnailJobs
        {
            get
            {
                // Read under the same lock that guards updates, so the value is consistent at the
                // moment of reading but may change right after.
                lock (_thumbnailSlotLock)
                    return _maxConcurrentThumbnailJobs;
            }
        }

        public int ActiveThumbnailJobs
        {
            get
            {
                lock (_thumbnailSlotLock)
                    return _activeThumbnailJobs;
            }
        }

        public int QueuedThumbnailJobs
        {
            get
            {
                // Waiters leave the queue only when a release or a limit change dequeues them, so
                // this counts callers still waiting for a slot.
                lock (_thumbnailSlotLock)
                    return _thumbnailWaiters.Count;
            }
        }

        public int MaxConcurrentTranscodeJobs
        {
            get
            {
                lock (_transcodeSlotLock)
                    return _maxConcurrentTranscodeJobs;
            }
        }

        public int ActiveTranscodeJobs
        {
            get
            {
                lock (_transcodeSlotLock)
                    return _activeTranscodeJobs;
            }
        }

        public int QueuedTranscodeJobs
        {
            get
            {
                lock (_transcodeSlotLock)
                    return _transcodeWaiters.Count;
            }
        }

        /// <summary>
        /// Picks the limits from memory hints: low-memory mode, or a known budget at or below a
        /// threshold, forces 1, otherwise 2. For example, a budget of 1024 MB gives 2 thumbnail
        /// jobs (1024 &gt; 768) but 1 transcode job (1024 &lt;= 1536). A budget of 0 or less counts
        /// as unknown and gives 2 and 2 unless lowMemoryMode is set. Raising a limit wakes queued
        /// waiters at once; lowering it does not stop or uncount jobs already running.
        /// </summary>
        public void ConfigureThumbnailExecution(bool lowMemoryMode, int effectiveMemoryBudgetMb = 0)
        {
            var maxThumbnailJobs = lowMemoryMode || (effectiveMemoryBudgetMb > 0 && effectiveMemoryBudgetMb <= 768) ? 1 : 2;
            var maxTranscodeJobs = lowMemoryMode || (effectiveMemoryBudgetMb > 0 && effectiveMemoryBudgetMb <= 1536) ? 1 : 2;

            ApplyExecutionLimit(_thumbnailSlotLock, _thumbnailWaiters, ref _activeThumbnailJobs, ref _maxConcurrentThumbnailJobs, maxThumbnailJobs);
            ApplyExecutionLimit(_transcodeSlotLock, _transcodeWaiters, ref _activeTranscodeJobs, ref _maxConcurrentTranscodeJobs, maxTranscodeJobs);
        }

        /// <summary>
        /// Takes a free slot synchronously when one is available; otherwise it queues and awaits a
        /// waiter task that a release or a limit change completes. Disposing the returned lease
        /// gives the slot back through ReleaseTranscodeLease.
        /// </summary>
        public async Task<IDisposable> AcquireTranscodeLeaseAsync()
        {
            TaskCompletionSource<bool>? waiter = null;

            lock (_transcodeSlotLock)
            {
                if (_activeTranscodeJobs < _maxConcurrentTranscodeJobs)
                {
                    _activeTranscodeJobs++;
                    return new TranscodeLease(this);
                }

                // The waiter is created and queued inside the same lock as the capacity check, so
                // a release happening between the check and the enqueue cannot be missed;
                // RunContinuationsAsynchronously keeps the releasing thread from running this
                // caller's continuation inline.
                waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _transcodeWaiters.Enqueue(waiter);
            }

            await waiter.Task.ConfigureAwait(false);
            // No increment here, because whoever dequeued this waiter already counted the slot for
            // it.
            return new TranscodeLease(this);
        }

        /// <summary>
        /// Shared by both limiters: it sets the new limit under the given gate, clamped so 0 or
        /// negative becomes 1, and then promotes queued waiters in FIFO order, counting each, while
        /// free slots remain. Waiters are completed only after the lock is released, so their
        /// continuations never run while the gate is held. Example: raising the limit from 1 to 2
        /// with 1 active and 3 queued promotes one waiter, sets active to 2, and leaves two queued.
        /// </summary>
        private static void ApplyExecutionLimit(
            object gate,
            Queue<TaskCompletionSource<bool>> waiters,
            ref int activeJobs,
            ref int maxJobs,
            int newLimit)
        {
            List<TaskCompletionSource<bool>> ready = new();

            lock (gate)
            {
                maxJobs = Math.Max(1, newLimit);

                while (activeJobs < maxJobs && waiters.Count > 0)
                {
                    activeJobs++;
                    ready.Add(waiters.Dequeue());
                }
            }

            foreach (var item in ready)
                item.TrySetResult(true);
        }

        /// <summary>
        /// Searches the application folder first, then the bare executable name, which process
        /// start resolves through PATH. A candidate counts only if running it with -version exits
        /// with code 0 within two seconds, so a file that is present but cannot run is skipped.
        /// </summary>
        private string? FindFfmpeg()
        {
            // 1. Check executable directory
            var exeName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg";
            var localPath = Path.Combine(_executableDirectory, exeName);
            if (File.Exists(localPath) && CanExecuteFfmpeg(localPath))
            {
                return localPath;
            }
            
            // 2. Check PATH
            if (CanExecuteFfmpeg(exeName))
            {
                // Returning the bare name means DescribeInstalledSource later reports "PATH",
                // because the value is not a rooted path.
                return exeName; // Assumes it's in PATH
            }

            return null;
        }

        /// <summary>
        /// Each read of IsInstalled or FfmpegPath goes through ResolveInstalledFfmpegPath and so
        /// starts an ffmpeg -version process.
        /// </summary>
        public bool IsInstalled => !string.IsNullOrWhiteSpace(ResolveInstalledFfmpegPath());

        public string? FfmpegPath => ResolveInstalledFfmpegPath();

        public DownloadStatus GetDownloadStatus()
        {
            // GetOrAdd creates the shared status on first use. Enrichment refreshes the platform,
            // candidate and install fields on that shared object, and the clone isolates callers
            // from later changes made by the download task.
            var status = _downloadStatus.GetOrAdd(DOWNLOAD_KEY, _ => new DownloadStatus());
            EnrichDownloadStatus(status);
            return CloneDownloadStatus(status);
        }

        /// <summary>
        /// Returns as soon as the background task is queued, without waiting for the download. The
        /// fields are reset first so a poll right away sees progress 0 and no old error. Failures
        /// are reported only through the status object and LogMessage, never as an exception to
        /// this caller.
        /// </summary>
        public async Task StartDownloadAsync()
        {
            if (IsInstalled) return;

            var status = _downloadStatus.GetOrAdd(DOWNLOAD_KEY, _ => new DownloadStatus());
            if (status.IsDownloading) return;

            status.IsDownloading = true;
            status.ProgressPercentage = 0;
            status.Error = null;
            status.ActiveDownloadUrl = null;
            status.LastAttemptError = null;

            // The task is discarded; DownloadFfmpegInternalAsync catches every exception itself
            // and records it in the status, so no failure is lost with the task.
            _ = Task.Run(async () =>
            {
                await DownloadFfmpegInternalAsync(status);
            });
        }

        /// <summary>
        /// Tries the plans in order and stops at the first whose archive extracts and whose binary
        /// then passes discovery. A failing plan records its URL and message and the loop moves on.
        /// Only when all plans fail is the last exception rethrown into the outer catch, which sets
        /// Error and clears IsDownloading. An empty plan list fails at once with the OS and
        /// architecture in the message.
        /// </summary>
        private async Task DownloadFfmpegInternalAsync(DownloadStatus status)
        {
            try
            {
                var downloadPlans = BuildDownloadPlans();
                if (downloadPlans.Count == 0)
                {
                    throw new Exception($"Unsupported platform for auto-download: {RuntimeInformation.OSDescription} / {RuntimeInformation.ProcessArchitecture}");
                }

                Exception? lastError = null;

                foreach (var plan in downloadPlans)
                {
                    try
                    {
                        await DownloadAndExtractPlanAsync(plan, status);

                        // Discovery runs again instead of trusting the extracted file, so success
                        // requires the new binary to actually execute here; a build for the wrong
                        // ARM variant fails -version and the next candidate is tried.
                        _ffmpegPath = FindFfmpeg();

                        if (string.IsNullOrWhiteSpace(_ffmpegPath))
                        {
                            throw new Exception("FFmpeg binary was downloaded but could not be executed on this system. Check CPU architecture and executable permissions.");
                        }

                        status.ProgressPercentage = 100;
                        status.IsDownloading = false;
                        status.Error = null;
                        status.ActiveDownloadUrl = null;
                        status.LastAttemptError = null;
                        LogMessage?.Invoke(this, $"FFmpeg installed successfully.");
                        return;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        status.LastAttemptedDownloadUrl = plan.Url;
                        status.LastAttemptError = ex.Message;
                        LogMessage?.Invoke(this, "FFmpeg download candidate failed (" + plan.Url + "): " + ex.Message);
                    }
                }

                // lastError can be null only when the loop ran zero times, which the earlier count
                // check already rules out.
                throw lastError ?? new Exception("No FFmpeg download candidate succeeded.");
            }
            catch (Exception ex)
            {
                status.IsDownloading = false;
                status.Error = ex.Message;
                LogMessage?.Invoke(this, "FFmpeg download failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A download candidate: the archive URL, the file name to find inside the archive and to
        /// write into the application folder, and whether the chmod step is skipped.
        /// </summary>
        private readonly record struct FfmpegDownloadPlan(string Url, string BinaryName, bool IsWindows);

        /// <summary>
        /// Maps the OS and process architecture to an ordered candidate list; 32-bit ARM Linux gets
        /// two builds that are tried in turn. An unknown OS or Linux architecture yields an empty
        /// list, which marks auto-download unsupported in the status and makes a download fail
        /// immediately.
        /// </summary>
        private List<FfmpegDownloadPlan> BuildDownloadPlans()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return new List<FfmpegDownloadPlan>
                {
                    new("https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip", "ffmpeg.exe", true)
                };
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return new List<FfmpegDownloadPlan>
                {
                    new("https://evermeet.cx/ffmpeg/ffmpeg-6.0.zip", "ffmpeg", false)
                };
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return RuntimeInformation.ProcessArchitecture switch
                {
                    Architecture.X64 => new List<FfmpegDownloadPlan>
                    {
                        new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-amd64-static.tar.xz", "ffmpeg", false)
                    },
                    Architecture.X86 => new List<FfmpegDownloadPlan>
                    {
                        new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-i686-static.tar.xz", "ffmpeg", false)
                    },
                    Architecture.Arm64 => new List<FfmpegDownloadPlan>
                    {
                        new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-arm64-static.tar.xz", "ffmpeg", false)
                    },
                    Architecture.Arm => new List<FfmpegDownloadPlan>
                    {
                        new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-armhf-static.tar.xz", "ffmpeg", false),
                        new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-armel-static.tar.xz", "ffmpeg", false)
                    },
                    _ => new List<FfmpegDownloadPlan>()
                };
            }

            return new List<FfmpegDownloadPlan>();
        }

        /// <summary>
        /// Streams the archive into a fresh GUID-named temp folder and extracts the binary using
        /// the format given by the URL suffix. The binary is written over any existing file at the
        /// application-folder target, then marked executable off Windows. The temp folder is
        /// deleted whether this succeeds or throws.
        /// </summary>
        private async Task DownloadAndExtractPlanAsync(FfmpegDownloadPlan plan, DownloadStatus status)
        {
            status.ActiveDownloadUrl = plan.Url;
            status.LastAttemptedDownloadUrl = plan.Url;
            LogMessage?.Invoke(this, $"Downloading FFmpeg from {plan.Url} for {RuntimeInformation.ProcessArchitecture}...");
            
            var tempDir = Path.Combine(Path.GetTempPath(), "fileserver_ffmpeg_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            var archivePath = Path.Combine(tempDir, "ffmpeg_archive");

            try
            {
                // ResponseHeadersRead lets the body be copied in 8 KB chunks instead of being
                // buffered whole, which is what makes progress reporting possible.
                using (var response = await _httpClient.GetAsync(plan.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var totalBytes = response.Content.Headers.ContentLength;
                    
                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var totalRead = 0L;
                        var buffer = new byte[8192];
                        var isMoreToRead = true;
                        
                        do
                        {
                            var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                            if (read == 0) isMoreToRead = false;
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, read);
                                totalRead += read;
                                if (totalBytes.HasValue)
                                {
                                    // Progress is set only when the server sends Content-Length;
                                    // otherwise it stays at 0 until success sets 100. Example:
                                    // 25,000,000 of 80,000,000 bytes gives 31, since the cast
                                    // truncates 31.25.
                                    status.ProgressPercentage = (int)((double)totalRead / totalBytes.Value * 100);
                                }
                            }
                        } while (isMoreToRead);
                    }
                }
                
                LogMessage?.Invoke(this, $"Extracting FFmpeg package for {RuntimeInformation.ProcessArchitecture}...");
                // The target is the application folder, the first place FindFfmpeg looks, so the
                // new binary takes priority over any copy on PATH.
                var targetPath = Path.Combine(_executableDirectory, plan.BinaryName);

                if (plan.Url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    using (var zipStream = new FileStream(archivePath, FileMode.Open))
                    using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                    {
                        // Matches by case-insensitive path suffix, so the binary is found at
                        // whatever folder depth the zip nests it; the first matching entry wins.
                        var entry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(plan.BinaryName, StringComparison.OrdinalIgnoreCase));
                        if (entry == null) throw new Exception("ffmpeg binary not found in zip");
                        
                        if (File.Exists(targetPath)) File.Delete(targetPath);
                        entry.ExtractToFile(targetPath, overwrite: true);
                    }
                }
                else if (plan.Url.EndsWith(".tar.xz", StringComparison.OrdinalIgnoreCase))
                {
                    // Extraction uses the external tar command into the temp folder. Standard
                    // error is read to the end before waiting for exit, so a full error pipe
                    // cannot stall the wait, and its text becomes the exception message on
                    // failure.
                    var tarProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "tar",
                            Arguments = $"-xf \"{archivePath}\" -C \"{tempDir}\"",
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    tarProcess.Start();
                    var tarError = await tarProcess.StandardError.ReadToEndAsync();
                    await tarProcess.WaitForExitAsync();

                    if (tarProcess.ExitCode != 0)
                    {
                        throw new Exception(string.IsNullOrWhiteSpace(tarError) ? "tar extraction failed" : tarError);
                    }

                    // Searches by exact file name through all extracted subfolders and copies the
                    // first match, since the archive's folder layout is not known in advance.
                    var matches = Directory.GetFiles(tempDir, plan.BinaryName, SearchOption.AllDirectories);
                    if (matches.Length == 0) throw new Exception("ffmpeg binary not found in tar.xz");
                    
                    if (File.Exists(targetPath)) File.Delete(targetPath);
                    File.Copy(matches[0], targetPath, overwrite: true);
                }
                else
                {
                    throw new Exception("Unsupported FFmpeg archive format: " + plan.Url);
                }

                // Off Windows the copied file must be made executable or the later -version check
                // fails. The chmod exit code is not checked, so a failure here shows up only when
                // discovery cannot run the binary.
                if (!plan.IsWindows)
                {
                    var chmod = Process.Start(new ProcessStartInfo("chmod", $"+x \"{targetPath}\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                    chmod?.WaitForExit();
                }
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the download's own result or
                // exception.
                try { Directory.Delete(tempDir, true); } catch { }
            }
        }

        /// <summary>
        /// Snapshot shape handed to callers; Platform and Architecture get defaults at construction
        /// and are overwritten on every enrichment.
        /// </summary>
        public class DownloadStatus
        {
            public bool IsDownloading { get; set; }
            public int ProgressPercentage { get; set; }
            public string? Error { get; set; }
            public string Platform { get; set; } = RuntimeInformation.OSDescription;
            public string Architecture { get; set; } = RuntimeInformation.ProcessArchitecture.ToString();
            public bool AutoDownloadSupported { get; set; }
            public string? InstalledPath { get; set; }
            public string? InstalledFrom { get; set; }
            public string? ActiveDownloadUrl { get; set; }
            public string? LastAttemptedDownloadUrl { get; set; }
            public string? LastAttemptError { get; set; }
            public List<string> CandidateDownloadUrls { get; set; } = new();
        }

        /// <summary>
        /// Recomputes the derived fields on every status read, including an ffmpeg probe through
        /// ResolveInstalledFfmpegPath. ActiveDownloadUrl is cleared when no download is running, so
        /// a failed attempt's URL is not shown as active; LastAttemptedDownloadUrl still keeps it.
        /// </summary>
        private void EnrichDownloadStatus(DownloadStatus status)
        {
            status.Platform = RuntimeInformation.OSDescription;
            status.Architecture = RuntimeInformation.ProcessArchitecture.ToString();

            var plans = BuildDownloadPlans();
            status.AutoDownloadSupported = plans.Count > 0;
            status.CandidateDownloadUrls = plans.Select(p => p.Url).ToList();

            var installedPath = ResolveInstalledFfmpegPath();
            status.InstalledPath = installedPath;
            status.InstalledFrom = DescribeInstalledSource(installedPath);

            if (!status.IsDownloading)
            {
                status.ActiveDownloadUrl = null;
            }
        }

        private DownloadStatus CloneDownloadStatus(DownloadStatus status)
        {
            // Fields are copied one by one and the candidate list is duplicated; a property added
            // to DownloadStatus must be added here too, or callers will only ever see its default.
            return new DownloadStatus
            {
                IsDownloading = status.IsDownloading,
                ProgressPercentage = status.ProgressPercentage,
                Error = status.Error,
                Platform = status.Platform,
                Architecture = status.Architecture,
                AutoDownloadSupported = status.AutoDownloadSupported,
                InstalledPath = status.InstalledPath,
                InstalledFrom = status.InstalledFrom,
                ActiveDownloadUrl = status.ActiveDownloadUrl,
                LastAttemptedDownloadUrl = status.LastAttemptedDownloadUrl,
                LastAttemptError = status.LastAttemptError,
                CandidateDownloadUrls = status.CandidateDownloadUrls.ToList()
            };
        }

        /// <summary>
        /// Classifies the install location: null or blank gives null, a relative value (the bare
        /// name found through PATH) gives "PATH", a path that starts with the application base
        /// directory (case-insensitive) gives "Application folder", and anything else gives
        /// "Absolute path". Example: base "/opt/app/" and "/opt/app/ffmpeg" give "Application
        /// folder".
        /// </summary>
        private string? DescribeInstalledSource(string? executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return null;
            }

            if (!Path.IsPathRooted(executablePath))
            {
                return "PATH";
            }

            if (executablePath.StartsWith(_executableDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return "Application folder";
            }

            return "Absolute path";
        }

        /// <summary>
        /// Returns (path, null) on success or (null, message) on failure. Within one thumbnail
        /// lease it probes the header, builds seek times, runs ffmpeg at each seek and keeps the
        /// first frame that is not mostly black. It falls back to the first dark frame and then to
        /// the in-memory extractor. Errors raised inside the seek loop become the returned message
        /// instead of being thrown.
        /// </summary>
        public async Task<(string? outputPath, string? error)> GenerateThumbnailFileWithErrorAsync(string inputPath, string outputPath, int? timeSeconds = null)
        {
            // When nothing has been cached yet, this falls back to the executable name inside the
            // application folder.
            var ffmpeg = _ffmpegPath ?? Path.Combine(_executableDirectory, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg");
            if (!IsInstalled) return (null, "FFmpeg not installed");

            // The lease is taken after the install check, so calls without ffmpeg never queue. The
            // using declaration holds the slot until the method returns, including during the
            // in-memory fallback.
            using var thumbnailLease = await AcquireThumbnailLeaseAsync().ConfigureAwait(false);

            try
            {
                // The header probe only produces a log line; it never stops the attempt, and any
                // error while reading is ignored.
                if (File.Exists(inputPath))
                {
                    await using var probe = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var header = new byte[64];
                    var read = await probe.ReadAsync(header, 0, header.Length).ConfigureAwait(false);
                    // Requiring at least 4 bytes keeps very small files from triggering the log
                    // line.
                    if (read >= 4 && !LooksLikeProbablyVideoContainer(header.AsSpan(0, read)))
                    {
                        LogMessage?.Invoke(this, $"FFmpeg thumbnail header probe did not match a common container for '{Path.GetFileName(inputPath)}'; trying FFmpeg anyway.");
                    }
                }
            }
            catch
            {
            }

            // A caller-supplied time gives a single seek; otherwise a spread of positions derived
            // from the duration.
            var seekTimes = await BuildSeekTimesAsync(ffmpeg, inputPath, timeSeconds).ConfigureAwait(false);
            var tempOutputFile = Path.Combine(Path.GetTempPath(), "thumb_" + Guid.NewGuid().ToString("N") + ".jpg");
            // Two temp files: one for the current attempt, and one that keeps the first dark frame
            // as a last resort.
            var tempDarkOutputFile = Path.Combine(Path.GetTempPath(), "thumb_dark_" + Guid.NewGuid().ToString("N") + ".jpg");
            string? lastFailure = null;

            try
            {
                try
                {
                    foreach (var seekSeconds in seekTimes)
                    {
                        // A leftover frame from the previous seek is removed so it cannot be
                        // mistaken for this attempt's output.
                        if (File.Exists(tempOutputFile))
                            File.Delete(tempOutputFile);

                        var command = await RunThumbnailCommandAsync(ffmpeg, inputPath, tempOutputFile, seekSeconds).ConfigureAwait(false);
                        if (!command.success)
                        {
                            if (!string.IsNullOrWhiteSpace(command.message))
                                lastFailure = command.message;
                            continue;
                        }

                        if (File.Exists(tempOutputFile))
                        {
                            // When the caller asked for a specific time, any frame is accepted
                            // even if dark; otherwise dark frames are set aside and the next seek
                            // is tried.
                            if (timeSeconds.HasValue || !IsMostlyBlack(tempOutputFile))
                            {
                                var outputDir = Path.GetDirectoryName(outputPath);
                                if (!string.IsNullOrWhiteSpace(outputDir))
                                    Directory.CreateDirectory(outputDir);

                                File.Move(tempOutputFile, outputPath, overwrite: true);
                                return (outputPath, null);
                            }

                            // Only the first dark frame is kept, because later copies are skipped
                            // once the file exists.
                            if (!File.Exists(tempDarkOutputFile))
                            {
                                File.Copy(tempOutputFile, tempDarkOutputFile, overwrite: true);
                            }

                            lastFailure = "FFmpeg only produced dark frames for tested seek positions.";
                            File.Delete(tempOutputFile);
                        }
                    }

                    // Every seek either failed or gave a dark frame; a saved dark frame is still
                    // returned rather than nothing.
                    if (File.Exists(tempDarkOutputFile))
                    {
                        var outputDir = Path.GetDirectoryName(outputPath);
                        if (!string.IsNullOrWhiteSpace(outputDir))
                            Directory.CreateDirectory(outputDir);

                        File.Move(tempDarkOutputFile, outputPath, overwrite: true);
                        return (outputPath, null);
                    }
                }
                catch (Exception ex)
                {
                    // Returning here means the in-memory fallback below runs only when the loop
                    // ends without output and without an exception.
                    LogMessage?.Invoke(this, $"FFmpeg error: {ex.Message}");
                    return (null, ex.Message);
                }
            }
            finally
            {
                // Runs on every exit from the block; after a successful move the moved file no
                // longer exists, so only unused temp files are removed.
                if (File.Exists(tempOutputFile))
                    File.Delete(tempOutputFile);
                if (File.Exists(tempDarkOutputFile))
                    File.Delete(tempDarkOutputFile);
            }

            try
            {
                // Last resort when ffmpeg produced no frame at all, using the same width cap. Its
                // exceptions are swallowed so the ffmpeg failure message is what reaches the
                // caller.
                var inMemoryFrame = await VideoThumbnailService.ExtractThumbnailFromFileAsync(inputPath, ThumbnailMaxWidth, 32000000).ConfigureAwait(false);
                if (inMemoryFrame is { Length: > 0 })
                {
                    var outputDir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrWhiteSpace(outputDir))
                        Directory.CreateDirectory(outputDir);

                    await File.WriteAllBytesAsync(outputPath, inMemoryFrame).ConfigureAwait(false);
                    return (outputPath, null);
                }
            }
            catch
            {
            }

            // Keeps the last 200 characters of the last failure; for example, a 650-character
            // message becomes characters 450 to 649. The result is null when every attempt failed
            // without a message.
            var errorSnippet = lastFailure != null && lastFailure.Length > 200
                ? lastFailure[^200..]
                : lastFailure;
            return (null, errorSnippet);
        }

        /// <summary>
        /// Cheap signature check on the first bytes; a match only suppresses a log line. "ftyp" is
        /// searched at any offset because it does not sit at byte 0, while the other signatures
        /// must start at offset 0.
        /// </summary>
        private static bool LooksLikeProbablyVideoContainer(ReadOnlySpan<byte> data)
        {
            if (data.Length < 4)
                return false;

            // MP4/MOV
            if (ContainsAscii(data, "ftyp"))
                return true;

            // RIFF (AVI, WAV, etc.)
            if (HasAsciiAt(data, 0, "RIFF"))
                return true;

            // Ogg (OGV, OGG)
            if (HasAsciiAt(data, 0, "OggS"))
                return true;

            // Flash FLV
            if (HasAsciiAt(data, 0, "FLV"))
                return true;

            // Matroska / WebM (EBML header)
            if (data[0] == 0x1A && data[1] == 0x45 && data[2] == 0xDF && data[3] == 0xA3)
                return true;

            // ASF / WMV / WMA
            if (data[0] == 0x30 && data[1] == 0x26 && data[2] == 0xB2 && data[3] == 0x75)
                return true;

            // MPEG program stream / video sequence header
            if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x01 && (data[3] == 0xBA || data[3] == 0xB3))
                return true;

            // MPEG transport stream sync byte
            if (data[0] == 0x47)
                return true;

            return false;
        }

        /// <summary>
        /// Compares each char, cast to a byte, with the span, which gives a correct result only for
        /// ASCII text. An offset that is negative or runs past the span returns false instead of
        /// throwing.
        /// </summary>
        private static bool HasAsciiAt(ReadOnlySpan<byte> data, int offset, string value)
        {
            if (offset < 0 || data.Length < offset + value.Length)
                return false;

            for (var index = 0; index < value.Length; index++)
            {
                if (data[offset + index] != (byte)value[index])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Tries every start offset; a 64-byte header and a 4-character value give at most 61
        /// positions.
        /// </summary>
        private static bool ContainsAscii(ReadOnlySpan<byte> data, string value)
        {
            if (data.Length < value.Length)
                return false;

            for (var offset = 0; offset <= data.Length - value.Length; offset++)
            {
                if (HasAsciiAt(data, offset, value))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reruns the cached path on every call, and when it no longer executes, searches again and
        /// caches the result, which may be null. It is not locked, so concurrent callers may each
        /// search and overwrite the field.
        /// </summary>
        private string? ResolveInstalledFfmpegPath()
        {
            if (!string.IsNullOrWhiteSpace(_ffmpegPath) && CanExecuteFfmpeg(_ffmpegPath))
            {
                return _ffmpegPath;
            }

            _ffmpegPath = FindFfmpeg();
            return _ffmpegPath;
        }

        /// <summary>
        /// Returns true only if the program starts, exits within 2 seconds and exits with code 0.
        /// On timeout the whole process tree is killed. Any start failure, such as a missing file,
        /// missing permission or a name not found on PATH, returns false.
        /// </summary>
        private static bool CanExecuteFfmpeg(string executablePath)
        {
            try
            {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = "-version",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                process.Start();

                if (!process.WaitForExit(2000))
                {
                    try { process.Kill(entireProcessTree: true); } catch { }
                    return false;
                }

                return process.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Renders through the file-based method into a GUID-named temp JPEG, reads it into memory
        /// and deletes it in finally; bytes are returned only on success.
        /// </summary>
        public async Task<(byte[]? data, string? error)> GenerateThumbnailWithErrorAsync(string inputPath, int? timeSeconds = null)
        {
            var tempOutputFile = Path.Combine(Path.GetTempPath(), "thumbbuf_" + Guid.NewGuid().ToString("N") + ".jpg");
            try
            {
                var (outputPath, error) = await GenerateThumbnailFileWithErrorAsync(inputPath, tempOutputFile, timeSeconds);
                if (outputPath == null)
                    return (null, error);

                var data = await File.ReadAllBytesAsync(outputPath);
                return (data, null);
            }
            finally
            {
                if (File.Exists(tempOutputFile))
                    File.Delete(tempOutputFile);
            }
        }

        /// <summary>
        /// Logs any error and keeps only the bytes, so failure shows up as null.
        /// </summary>
        public async Task<byte[]?> GenerateThumbnailAsync(string inputPath, int? timeSeconds = null)
        {
            var (data, error) = await GenerateThumbnailWithErrorAsync(inputPath, timeSeconds);
            if (error != null)
            {
                LogMessage?.Invoke(this, $"FFmpeg [{Path.GetFileName(inputPath)}]: {error}");
            }
            return data;
        }

        public async Task<string?> GenerateThumbnailFileAsync(string inputPath, string outputPath, int? timeSeconds = null)
        {
            var (outputFile, error) = await GenerateThumbnailFileWithErrorAsync(inputPath, outputPath, timeSeconds);
            if (error != null)
            {
                LogMessage?.Invoke(this, $"FFmpeg [{Path.GetFileName(inputPath)}]: {error}");
            }
            return outputFile;
        }

        /// <summary>
        /// Returns null when ffmpeg is missing or no duration line parses. The install check and
        /// the path resolution each run a -version probe, and no lease is taken for this call.
        /// </summary>
        public async Task<double?> GetMediaDurationSecondsAsync(string inputPath)
        {
            if (!IsInstalled)
            {
                return null;
            }

            var ffmpeg = ResolveInstalledFfmpegPath();
            if (string.IsNullOrWhiteSpace(ffmpeg))
            {
                return null;
            }

            return await TryReadDurationSecondsAsync(ffmpeg, inputPath).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the bytes to a temp input file that keeps the caller's extension: "mp4" becomes
        /// ".mp4" and a null or blank value becomes ".bin". The temp file is deleted once the
        /// thumbnail attempt ends.
        /// </summary>
        public async Task<(byte[]? data, string? error)> GenerateThumbnailFromBytesWithErrorAsync(byte[] inputBytes, string? @extension = null, int? timeSeconds = null)
        {
            if (inputBytes == null || inputBytes.Length == 0)
            {
                return (null, "Input video bytes are empty");
            }

            var normalizedExtension = string.IsNullOrWhiteSpace(@extension) ? ".bin" : @extension;
            if (!normalizedExtension.StartsWith('.'))
                normalizedExtension = "." + normalizedExtension;

            var tempInputFile = Path.Combine(Path.GetTempPath(), "ffmpeg_in_" + Guid.NewGuid().ToString("N") + normalizedExtension);

            try
            {
                await File.WriteAllBytesAsync(tempInputFile, inputBytes);
                var result = await GenerateThumbnailWithErrorAsync(tempInputFile, timeSeconds);
                return result;
            }
            finally
            {
                if (File.Exists(tempInputFile))
                    File.Delete(tempInputFile);
            }
        }

        public async Task<byte[]?> GenerateThumbnailFromBytesAsync(byte[] inputBytes, string? @extension = null, int? timeSeconds = null)
        {
            var (data, error) = await GenerateThumbnailFromBytesWithErrorAsync(inputBytes, @extension, timeSeconds);
            if (error != null)
            {
                LogMessage?.Invoke(this, "FFmpeg [in-memory-input]: " + error);
            }
            return data;
        }

        /// <summary>
        /// Builds an ordered, duplicate-free list of seconds, clamped at 0. For a 100 s duration
        /// the cap is 99 and the list is 12, 25, 40, 60, 78, 1, 2, 0. For 3 s the cap is
        /// floor(2.25) = 2, the percentages round to 0, 1, 1, 2, 2, and the result is 0, 1, 2. An
        /// unknown duration, or one of 1 s or less, gives 1, 2, 4, 8, 0.
        /// </summary>
        private async Task<int[]> BuildSeekTimesAsync(string executable, string inputPath, int? timeSeconds)
        {
            if (timeSeconds.HasValue)
            {
                return new[] { Math.Max(0, timeSeconds.Value) };
            }

            var duration = await TryReadDurationSecondsAsync(executable, inputPath).ConfigureAwait(false);

            var candidates = new List<int>();
            var seen = new HashSet<int>();
            void Add(int seconds)
            {
                var normalized = Math.Max(0, seconds);
                if (seen.Add(normalized))
                    candidates.Add(normalized);
            }

            if (duration is > 1)
            {
                // Keeps seeks at least about three-quarters of a second before the end, floored to
                // whole seconds; for 1.5 s the cap is 0, so every candidate collapses to 0.
                var maxSeek = Math.Max(0, (int)Math.Floor(duration.Value - 0.75));
                var percentages = new[] { 0.12, 0.25, 0.40, 0.60, 0.78 };
                foreach (var percent in percentages)
                {
                    var seek = (int)Math.Round(duration.Value * percent);
                    Add(Math.Min(maxSeek, seek));
                }

                Add(Math.Min(maxSeek, 1));
                Add(Math.Min(maxSeek, 2));
                Add(0);
            }
            else
            {
                Add(1);
                Add(2);
                Add(4);
                Add(8);
                Add(0);
            }

            return candidates.ToArray();
        }

        /// <summary>
        /// Runs ffmpeg with only an input and reads standard error line by line, keeping the last
        /// line that parses as a duration. The exit code is not checked, so the parsed line alone
        /// decides the result. Any exception gives null, and there is no timeout.
        /// </summary>
        private async Task<double?> TryReadDurationSecondsAsync(string executable, string inputPath)
        {
            try
            {
                double? durationSeconds = null;

                using var process = new Process();
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = executable,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                process.StartInfo.ArgumentList.Add("-hide_banner");
                process.StartInfo.ArgumentList.Add("-nostats");
                process.StartInfo.ArgumentList.Add("-i");
                process.StartInfo.ArgumentList.Add(inputPath);

                process.Start();

                while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    if (TryParseDurationLine(line, out var parsedDuration))
                    {
                        durationSeconds = parsedDuration;
                    }
                }

                await process.WaitForExitAsync().ConfigureAwait(false);
                return durationSeconds;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Runs one single-frame extraction. -ss before -i seeks the input, only the first video
        /// stream is mapped, and audio, subtitle and data streams are dropped. The frame is scaled
        /// to at most 960 pixels wide with an even height that keeps the aspect ratio (-2), then
        /// encoded as a JPEG at quality 4, with one thread for decoding and filtering. Success
        /// requires exit code 0 and a non-empty output file.
        /// </summary>
        private async Task<(bool success, string? message)> RunThumbnailCommandAsync(string executable, string inputPath, string outputPath, int timeSeconds)
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            process.StartInfo.ArgumentList.Add("-hide_banner");
            process.StartInfo.ArgumentList.Add("-loglevel");
            process.StartInfo.ArgumentList.Add("error");
            process.StartInfo.ArgumentList.Add("-nostdin");
            process.StartInfo.ArgumentList.Add("-y");
            process.StartInfo.ArgumentList.Add("-threads");
            process.StartInfo.ArgumentList.Add("1");
            process.StartInfo.ArgumentList.Add("-filter_threads");
            process.StartInfo.ArgumentList.Add("1");
            process.StartInfo.ArgumentList.Add("-probesize");
            process.StartInfo.ArgumentList.Add("32M");
            process.StartInfo.ArgumentList.Add("-analyzeduration");
            process.StartInfo.ArgumentList.Add("32M");
            process.StartInfo.ArgumentList.Add("-ss");
            process.StartInfo.ArgumentList.Add(timeSeconds.ToString(CultureInfo.InvariantCulture));
            process.StartInfo.ArgumentList.Add("-i");
            process.StartInfo.ArgumentList.Add(inputPath);
            process.StartInfo.ArgumentList.Add("-map");
            process.StartInfo.ArgumentList.Add("0:v:0");
            process.StartInfo.ArgumentList.Add("-an");
            process.StartInfo.ArgumentList.Add("-sn");
            process.StartInfo.ArgumentList.Add("-dn");
            process.StartInfo.ArgumentList.Add("-frames:v");
            process.StartInfo.ArgumentList.Add("1");
            process.StartInfo.ArgumentList.Add("-vf");
            process.StartInfo.ArgumentList.Add($"scale='min({ThumbnailMaxWidth},iw)':-2:flags=fast_bilinear");
            process.StartInfo.ArgumentList.Add("-q:v");
            process.StartInfo.ArgumentList.Add("4");
            process.StartInfo.ArgumentList.Add("-f");
            process.StartInfo.ArgumentList.Add("image2");
            process.StartInfo.ArgumentList.Add(outputPath);

            process.Start();
            // Standard error is drained while waiting for exit, so ffmpeg cannot block on a full
            // pipe; only the last 4096 characters are kept.
            var stderrTask = ReadProcessOutputTailAsync(process.StandardError, 4096);
            await Task.WhenAll(process.WaitForExitAsync(), stderrTask);
            var stderr = stderrTask.Result;

            var succeeded = process.ExitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            if (succeeded)
            {
                return (true, null);
            }

            // The failure message is the last 400 characters of ffmpeg's error output, or a
            // message with the exit code and seek time when that output is empty.
            return (false, string.IsNullOrWhiteSpace(stderr)
                ? $"FFmpeg exited with code {process.ExitCode} while generating thumbnail at {timeSeconds}s."
                : (stderr.Length > 400 ? stderr[^400..] : stderr));
        }

        /// <summary>
        /// Same pattern as AcquireTranscodeLeaseAsync, but for the thumbnail limiter; the lease it
        /// returns frees its slot through ReleaseThumbnailLease.
        /// </summary>
        private async Task<ThumbnailLease> AcquireThumbnailLeaseAsync()
        {
            TaskCompletionSource<bool>? waiter = null;

            lock (_thumbnailSlotLock)
            {
                if (_activeThumbnailJobs < _maxConcurrentThumbnailJobs)
                {
                    _activeThumbnailJobs++;
                    return new ThumbnailLease(this);
                }

                waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _thumbnailWaiters.Enqueue(waiter);
            }

            await waiter.Task.ConfigureAwait(false);
            return new ThumbnailLease(this);
        }

        /// <summary>
        /// Hands the slot straight to the next queued waiter, leaving the active count unchanged.
        /// Waiters whose tasks are already canceled are skipped. The count drops, never below 0,
        /// only when no waiter takes the slot, and the waiter is completed outside the lock.
        /// </summary>
        private void ReleaseThumbnailLease()
        {
            TaskCompletionSource<bool>? next = null;

            lock (_thumbnailSlotLock)
            {
                while (_thumbnailWaiters.Count > 0)
                {
                    next = _thumbnailWaiters.Dequeue();
                    if (!next.Task.IsCanceled)
                        break;

                    next = null;
                }

                if (next == null)
                    _activeThumbnailJobs = Math.Max(0, _activeThumbnailJobs - 1);
            }

            next?.TrySetResult(true);
        }

        /// <summary>
        /// Mirrors ReleaseThumbnailLease for the transcode queue and counter.
        /// </summary>
        private void ReleaseTranscodeLease()
        {
            TaskCompletionSource<bool>? next = null;

            lock (_transcodeSlotLock)
            {
                while (_transcodeWaiters.Count > 0)
                {
                    next = _transcodeWaiters.Dequeue();
                    if (!next.Task.IsCanceled)
                        break;

                    next = null;
                }

                if (next == null)
                    _activeTranscodeJobs = Math.Max(0, _activeTranscodeJobs - 1);
            }

            next?.TrySetResult(true);
        }

        /// <summary>
        /// Disposing calls back into the owner to release one thumbnail slot; a default instance
        /// has a null owner, so disposing it does nothing.
        /// </summary>
        private readonly struct ThumbnailLease : IDisposable
        {
            private readonly FfmpegService? _owner;

            public ThumbnailLease(FfmpegService owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                _owner?.ReleaseThumbnailLease();
            }
        }

        private readonly struct TranscodeLease : IDisposable
        {
            private readonly FfmpegService? _owner;

            public TranscodeLease(FfmpegService owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                _owner?.ReleaseTranscodeLease();
            }
        }

        /// <summary>
        /// Parses a "Duration: HH:MM:SS.ss, ..." line by taking the text after the marker up to the
        /// first comma and parsing it as an invariant TimeSpan. Example: "Duration: 00:01:40.52,
        /// start: 0.000000" gives 100.52. Non-time text fails the parse, and zero or negative
        /// results are rejected.
        /// </summary>
        private static bool TryParseDurationLine(string line, out double durationSeconds)
        {
            durationSeconds = 0;

            const string marker = "Duration:";
            var markerIndex = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
                return false;

            var raw = line[(markerIndex + marker.Length)..].Trim();
            var commaIndex = raw.IndexOf(',');
            if (commaIndex >= 0)
                raw = raw[..commaIndex].Trim();

            if (!TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out var duration))
                return false;

            if (duration.TotalSeconds <= 0)
                return false;

            durationSeconds = duration.TotalSeconds;
            return true;
        }

        /// <summary>
        /// Keeps only the last maxChars characters of the stream using a rolling StringBuilder,
        /// reading in chunks of up to 1024. Example with 4096: a tail of 4000 plus a read of 1024
        /// gives an overflow of 928, which is removed from the front before appending, leaving
        /// 4096. A maxChars of 0 or less still drains the stream and returns an empty string.
        /// </summary>
        private static async Task<string> ReadProcessOutputTailAsync(StreamReader reader, int maxChars)
        {
            if (maxChars <= 0)
            {
                await reader.ReadToEndAsync().ConfigureAwait(false);
                return string.Empty;
            }

            var buffer = new char[Math.Min(maxChars, 1024)];
            var tail = new StringBuilder(maxChars);

            while (true)
            {
                var read = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (read <= 0)
                    break;

                // Can only happen when maxChars is 1024 or less, since the buffer is never larger;
                // then only the end of this chunk matters.
                if (read >= maxChars)
                {
                    tail.Clear();
                    tail.Append(buffer, read - maxChars, maxChars);
                    continue;
                }

                var overflow = tail.Length + read - maxChars;
                if (overflow > 0)
                    tail.Remove(0, overflow);

                tail.Append(buffer, 0, read);
            }

            return tail.ToString();
        }

        /// <summary>
        /// Decodes the JPEG with SkiaSharp, samples every fourth pixel on both axes, and averages
        /// luma weighted 0.299, 0.587 and 0.114 on a 0 to 255 scale; an average below 15 counts as
        /// mostly black. A 960x540 frame gives 240 x 135 = 32,400 samples. An image that fails to
        /// decode counts as black, while an exception counts as not black, so the frame is
        /// accepted.
        /// </summary>
        private bool IsMostlyBlack(string jpegPath)
        {
            try
            {
                using var stream = File.OpenRead(jpegPath);
                using var bitmap = SkiaSharp.SKBitmap.Decode(stream);
                if (bitmap == null)
                    return true;

                long totalBrightness = 0;
                var pixelCount = bitmap.Width * bitmap.Height;
                var sampleStep = 4;
                var sampledCount = 0;

                for (int y = 0; y < bitmap.Height; y += sampleStep)
                {
                    for (int x = 0; x < bitmap.Width; x += sampleStep)
                    {
                        var pixel = bitmap.GetPixel(x, y);
                        // Each sample's luma is truncated to a whole number before summing, so the
                        // average can come out slightly low.
                        totalBrightness += (long)(pixel.Red * 0.299 + pixel.Green * 0.587 + pixel.Blue * 0.114);
                        sampledCount++;
                    }
                }

                var averageBrightness = (double)totalBrightness / sampledCount;
                return averageBrightness < 15;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One static client is shared by every download made by every instance.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
    }
}
