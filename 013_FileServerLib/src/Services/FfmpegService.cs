/*
 * Finds, installs and runs an ffmpeg executable as a child process to make video thumbnails, read
 * media durations and build transcode argument lists. Thumbnail and transcode work each have their
 * own slot counter, limit and first-in-first-out queue of waiters under their own lock, and
 * callers hold a lease struct whose Dispose either passes the slot to the next waiter or frees it.
 * A thumbnail request takes a lease, probes the duration to choose seek times, and runs ffmpeg
 * once per seek time until a frame is accepted. Frames that are nearly black are rejected, then
 * the first dark frame is used, then the video thumbnail service. Installation runs as a
 * background task that tries each platform download in order, checks a published checksum where
 * one exists, and copies the binary into the application folder. Progress goes into one shared
 * status object that callers only ever receive as a copy.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SkiaSharp;

namespace FileServerLib.Services;

/// <summary>
/// The found path and the slot counters belong to each instance, but the HTTP client and the probe
/// semaphore are static, so duration probes are capped at two across all instances together.
/// </summary>
public class FfmpegService
{
    public static readonly TimeSpan TranscodeTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Applies to each single thumbnail run and each duration probe; KillAfter enforces it by
    /// killing the process tree once the time has passed.
    /// </summary>
    public static readonly TimeSpan ThumbnailTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Frames wider than this are scaled down to this width with the aspect ratio kept; narrower
    /// frames keep their size. The fallback thumbnail service is given the same width.
    /// </summary>
    private const int ThumbnailMaxWidth = 960;
    /// <summary>
    /// One client is shared by every archive download and checksum fetch.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();
    private readonly string _executableDirectory;
    /// <summary>
    /// Holds either an absolute path in the application folder or the bare executable name, which
    /// is resolved through PATH. It is null when nothing ran, is checked again on each
    /// ResolveInstalledFfmpegPath call and is replaced after a download.
    /// </summary>
    private string? _ffmpegPath;
    private readonly object _thumbnailSlotLock = new();
    /// <summary>
    /// Each waiter's task is completed only after its slot has already been counted, so the woken
    /// caller must not increment the counter itself.
    /// </summary>
    private readonly Queue<TaskCompletionSource<bool>> _thumbnailWaiters = new();
    /// <summary>
    /// Stays at 2 until ConfigureThumbnailExecution lowers it.
    /// </summary>
    private int _maxConcurrentThumbnailJobs = 2;
    /// <summary>
    /// Also counts slots handed to waiters whose continuations have not run yet.
    /// </summary>
    private int _activeThumbnailJobs;
    private readonly object _transcodeSlotLock = new();
    private readonly Queue<TaskCompletionSource<bool>> _transcodeWaiters = new();
    /// <summary>
    /// Transcodes start with one slot until ConfigureThumbnailExecution changes it.
    /// </summary>
    private int _maxConcurrentTranscodeJobs = 1;
    private int _activeTranscodeJobs;

    // FFmpeg archives are mutable "latest" builds without a published signature, so the checksum a
    // source publishes alongside them is verified where available. Sources that publish no checksum
    // are skipped with a warning rather than failing the download.
    private const string DOWNLOAD_KEY = "ffmpeg";
    /// <summary>
    /// Holds a single entry under DOWNLOAD_KEY. The background download mutates that same object,
    /// and GetDownloadStatus hands out copies of it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DownloadStatus> _downloadStatus = new();
    /// <summary>
    /// Allows at most two duration probes at once. It is separate from the thumbnail slots, and a
    /// probe runs while a thumbnail lease is already held.
    /// </summary>
    private static readonly SemaphoreSlim ProbeGate = new(2, 2);

    /// <summary>
    /// Raised on whichever thread does the work, which includes the background download task and
    /// timer threads.
    /// </summary>
    public event EventHandler<string>? LogMessage;

    /// <summary>
    /// Construction is synchronous and may start up to two "ffmpeg -version" processes, each waited
    /// on for up to two seconds.
    /// </summary>
    public FfmpegService()
    {
        _executableDirectory = AppContext.BaseDirectory;
        _ffmpegPath = FindFfmpeg();
    }

    /// <summary>
    /// Read under the same lock that ApplyExecutionLimit takes, so the value never tears against a
    /// concurrent change.
    /// </summary>
    public int MaxConcurrentThumbnailJobs
    {
        get
        {
            lock (_thumbnailSlotLock)
            {
                return _maxConcurrentThumbnailJobs;
            }
        }
    }

    public int ActiveThumbnailJobs
    {
        get
        {
            lock (_thumbnailSlotLock)
            {
                return _activeThumbnailJobs;
            }
        }
    }

    /// <summary>
    /// The number of callers still waiting in AcquireThumbnailLeaseAsync for a slot.
    /// </summary>
    public int QueuedThumbnailJobs
    {
        get
        {
            lock (_thumbnailSlotLock)
            {
                return _thumbnailWaiters.Count;
            }
        }
    }

    public int MaxConcurrentTranscodeJobs
    {
        get
        {
            lock (_transcodeSlotLock)
            {
                return _maxConcurrentTranscodeJobs;
            }
        }
    }

    public int ActiveTranscodeJobs
    {
        get
        {
            lock (_transcodeSlotLock)
            {
                return _activeTranscodeJobs;
            }
        }
    }

    public int QueuedTranscodeJobs
    {
        get
        {
            lock (_transcodeSlotLock)
            {
                return _transcodeWaiters.Count;
            }
        }
    }

    /// <summary>
    /// Zero or negative budgets count as unknown and leave both limits at 2 unless lowMemoryMode is
    /// set. For example, a budget of 1024 gives a thumbnail limit of 2 (1024 &gt; 768) and a
    /// transcode limit of 1 (1024 &lt;= 1536). Raising a limit wakes queued waiters at once;
    /// lowering it does not stop jobs that are already running.
    /// </summary>
    public void ConfigureThumbnailExecution(bool lowMemoryMode, int effectiveMemoryBudgetMb = 0)
    {
        var thumbnailLimit = lowMemoryMode || (effectiveMemoryBudgetMb > 0 && effectiveMemoryBudgetMb <= 768) ? 1 : 2;
        var transcodeLimit = lowMemoryMode || (effectiveMemoryBudgetMb > 0 && effectiveMemoryBudgetMb <= 1536) ? 1 : 2;
        ApplyExecutionLimit(_thumbnailSlotLock, _thumbnailWaiters, ref _activeThumbnailJobs, ref _maxConcurrentThumbnailJobs, thumbnailLimit);
        ApplyExecutionLimit(_transcodeSlotLock, _transcodeWaiters, ref _activeTranscodeJobs, ref _maxConcurrentTranscodeJobs, transcodeLimit);
    }

    /// <summary>
    /// On the fast path the counter is incremented under the lock and the lease is returned at
    /// once. Otherwise the caller queues and waits, with no timeout or cancellation. The caller
    /// must dispose the returned lease exactly once, because each Dispose releases one slot.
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

            // Continuations run asynchronously so that the releasing thread, which completes this
            // task, does not go on to run the waiter's job inline.
            waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _transcodeWaiters.Enqueue(waiter);
        }

        // Awaited outside the lock. By the time this completes, the releaser or
        // ApplyExecutionLimit has already counted the slot for this caller.
        await waiter.Task.ConfigureAwait(false);
        return new TranscodeLease(this);
    }

    /// <summary>
    /// Takes ref parameters so one routine can update either pool's fields. Waiters are dequeued
    /// under the lock but completed after it is left, so their continuations never run while the
    /// lock is held.
    /// </summary>
    private static void ApplyExecutionLimit(
        object gate,
        Queue<TaskCompletionSource<bool>> waiters,
        ref int activeJobs,
        ref int maxJobs,
        int newLimit)
    {
        var released = new List<TaskCompletionSource<bool>>();
        lock (gate)
        {
            // Limits below 1 are clamped to 1, so a bad setting cannot leave the queue blocked
            // forever.
            maxJobs = Math.Max(1, newLimit);
            // Each freed slot above the current count is counted and given to the oldest waiter.
            // For example, with 1 active, a new limit of 2 and three waiters, one waiter is
            // released.
            while (activeJobs < maxJobs && waiters.Count > 0)
            {
                activeJobs++;
                released.Add(waiters.Dequeue());
            }
        }

        foreach (var waiter in released)
        {
            waiter.TrySetResult(true);
        }
    }

    /// <summary>
    /// The application folder is checked first, then the bare name, which lets the operating system
    /// search PATH. A candidate only counts if "-version" exits with code 0. The PATH result stays
    /// unrooted, and DescribeInstalledSource relies on that to report "PATH".
    /// </summary>
    private string? FindFfmpeg()
    {
        var localExe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg";

        // 1. Check app directory
        var appPath = Path.Combine(_executableDirectory, localExe);
        // The existence check avoids starting a process for a file that is not there.
        if (File.Exists(appPath) && CanExecuteFfmpeg(appPath)) return appPath;

        // 2. Check system PATH
        if (CanExecuteFfmpeg(localExe)) return localExe;

        // Null means neither location ran, and callers treat that as not installed.
        return null;
    }

    /// <summary>
    /// Each read goes through ResolveInstalledFfmpegPath and may start an ffmpeg process that is
    /// waited on for up to two seconds, so repeated reads are not cheap.
    /// </summary>
    public bool IsInstalled => ResolveInstalledFfmpegPath() != null;

    /// <summary>
    /// Like IsInstalled, this may re-run the executable check and overwrite the cached path.
    /// </summary>
    public string? FfmpegPath => ResolveInstalledFfmpegPath();

    /// <summary>
    /// Creates the shared entry on first use and refreshes its platform and install fields in
    /// place. It then returns a copy, so callers cannot change the object the download task is
    /// writing to.
    /// </summary>
    public DownloadStatus GetDownloadStatus()
    {
        var status = _downloadStatus.GetOrAdd(DOWNLOAD_KEY, _ => new DownloadStatus());
        EnrichDownloadStatus(status);
        return CloneDownloadStatus(status);
    }

    /// <summary>
    /// Limits the protocols ffmpeg may open for this input to file, pipe and crypto. It passes the
    /// input as a full path, which is rooted and so cannot begin with a dash that ffmpeg would read
    /// as an option.
    /// </summary>
    internal static void AddSafeInput(ICollection<string> arguments, string inputPath)
    {
        arguments.Add("-protocol_whitelist");
        arguments.Add("file,pipe,crypto");
        arguments.Add("-i");
        arguments.Add(Path.GetFullPath(inputPath));
    }

    /// <summary>
    /// Only builds the argument list; starting the process and reading standard output is up to the
    /// caller. Options before the input apply to reading and options after it apply to the output,
    /// which is fragmented MP4 written to standard output.
    /// </summary>
    public static IReadOnlyList<string> BuildTranscodeArguments(string inputPath)
    {
        // A single encoder thread and a single filter thread keep memory use low. Here probesize
        // is in bytes and analyzeduration is in microseconds, so 32M bounds the input analysis at
        // about 32 MB or 32 seconds.
        var arguments = new List<string>
        {
            "-hide_banner",
            "-loglevel", "error",
            "-nostats",
            "-nostdin",
            "-y",
            "-threads", "1",
            "-filter_threads", "1",
            "-probesize", "32M",
            "-analyzeduration", "32M"
        };
        AddSafeInput(arguments, inputPath);
        // A plain MP4 writes its index at the end and needs to seek back, which a pipe cannot do.
        // Writing an empty moov box first and cutting fragments at keyframes lets the stream be
        // written forward only.
        arguments.AddRange(new[]
        {
            // Video: H264
            "-c:v", "libx264", "-preset", "fast", "-tune", "zerolatency",
            "-crf", "23",
            // Audio: AAC
            "-c:a", "aac", "-b:a", "128k",
            "-max_muxing_queue_size", "128",
            // MP4 fragments for Pipe / Streaming
            "-movflags", "frag_keyframe+empty_moov+default_base_moof",
            "-f", "mp4", "pipe:1"
        });
        return arguments;
    }

    // Terminates the whole process tree once the timeout elapses. The returned handle disposes both
    // the registration and the token source.
    private static IDisposable KillAfter(Process process, TimeSpan timeout)
    {
        // The token source starts a timer that fires the callback once after the timeout.
        // Disposing the returned guard before then stops the timer, so a process that finished in
        // time is not killed.
        var cts = new CancellationTokenSource(timeout);
        var registration = cts.Token.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    // Passing true kills child processes as well. Kill throws if the process exits
                    // between the check and the call, and the catch absorbs that.
                    process.Kill(true);
                }
            }
            catch
            {
                // The process may already have exited or been reaped.
            }
        });

        return new KillGuard(cts, registration);
    }
    // Download/Install logic
    public async Task StartDownloadAsync()
    {
        // The IsInstalled check may start an ffmpeg process, and an installed binary means nothing
        // is downloaded.
        if (IsInstalled) return;

        var status = _downloadStatus.GetOrAdd(DOWNLOAD_KEY, _ => new DownloadStatus());

        // Only one download runs at a time per service; a second call while one is running returns
        // with no effect.
        if (status.IsDownloading) return;

        // Clears the results of any earlier failed attempt before the new one begins.
        // LastAttemptedDownloadUrl is kept until a new candidate is tried.
        status.IsDownloading = true;
        status.ProgressPercentage = 0;
        status.Error = null;
        status.ActiveDownloadUrl = null;
        status.LastAttemptError = null;

        // Not awaited, so this method finishes before the download does. Progress and errors are
        // read through GetDownloadStatus, and the inner method catches every exception, so the
        // discarded task does not fault.
        _ = Task.Run(async () => await DownloadFfmpegInternalAsync(status));
    }

    /// <summary>
    /// Candidates are tried in list order and the first one that both extracts and runs wins. Each
    /// failure is logged and recorded in the status. For example, on 32-bit Arm a binary that
    /// extracts but will not run for the first variant makes FindFfmpeg return null, and the second
    /// variant is then tried.
    /// </summary>
    private async Task DownloadFfmpegInternalAsync(DownloadStatus status)
    {
        try
        {
            var plans = BuildDownloadPlans();
            // An empty plan list means the platform is unsupported, and the error ends up in
            // status.Error.
            if (plans.Count == 0)
            {
                throw new Exception($"Unsupported platform for auto-download: {RuntimeInformation.OSDescription} / {RuntimeInformation.ProcessArchitecture}");
            }

            Exception? lastError = null;
            foreach (var plan in plans)
            {
                try
                {
                    await DownloadAndExtractPlanAsync(plan, status);

                    // Verify
                    _ffmpegPath = FindFfmpeg();
                    // A binary built for the wrong CPU or ABI extracts without trouble but fails
                    // the "-version" run, so it is caught here and the next candidate is tried.
                    if (_ffmpegPath == null)
                    {
                        throw new Exception("FFmpeg binary was downloaded but could not be executed on this system. Check CPU architecture and executable permissions.");
                    }

                    // Success clears every error field, so the status does not keep showing an
                    // earlier candidate's failure.
                    status.ProgressPercentage = 100;
                    status.IsDownloading = false;
                    status.Error = null;
                    status.ActiveDownloadUrl = null;
                    status.LastAttemptError = null;
                    LogMessage?.Invoke(this, "FFmpeg installed successfully.");
                    return;
                }
                catch (Exception candidateEx)
                {
                    // The loop goes on to the next candidate. Progress is not reset; the next
                    // download overwrites it as bytes arrive.
                    lastError = candidateEx;
                    status.LastAttemptedDownloadUrl = plan.Url;
                    status.LastAttemptError = candidateEx.Message;
                    LogMessage?.Invoke(this, $"FFmpeg download candidate failed ({plan.Url}): {candidateEx.Message}");
                }
            }

            // lastError can only be null if the list was empty, which was already rejected above.
            throw lastError ?? new Exception("No FFmpeg download candidate succeeded.");
        }
        catch (Exception ex)
        {
            // Clearing the flag here lets a later StartDownloadAsync call try again.
            status.IsDownloading = false;
            status.Error = ex.Message;
            LogMessage?.Invoke(this, $"FFmpeg download failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Chooses by operating system and then by process architecture. Windows and macOS get one zip
    /// each, Linux gets one tar.xz per architecture with two variants for 32-bit Arm, and anything
    /// else gets an empty list, meaning auto-download is unsupported. BinaryName is both the file
    /// searched for in the archive and the name written into the application folder.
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
                new("https://evermeet.cx/ffmpeg/ffmpeg-6.0.zip", DOWNLOAD_KEY, false)
            };
        }

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return new List<FfmpegDownloadPlan>();
        }

        // This switches on the process architecture, not the operating system, so a 32-bit process
        // on a 64-bit system gets the 32-bit build.
        return RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => new List<FfmpegDownloadPlan>
            {
                // No trailing ".md5": the companion checksum URL is derived by appending
                // ".md5" to the main archive URL.
                new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-amd64-static.tar.xz", DOWNLOAD_KEY, false)
            },
            Architecture.X86 => new List<FfmpegDownloadPlan>
            {
                new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-i686-static.tar.xz", DOWNLOAD_KEY, false)
            },
            Architecture.Arm64 => new List<FfmpegDownloadPlan>
            {
                new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-arm64-static.tar.xz", DOWNLOAD_KEY, false)
            },
            Architecture.Arm => new List<FfmpegDownloadPlan>
            {
                new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-armhf-static.tar.xz", DOWNLOAD_KEY, false),
                new("https://johnvansickle.com/ffmpeg/releases/ffmpeg-release-armel-static.tar.xz", DOWNLOAD_KEY, false)
            },
            _ => new List<FfmpegDownloadPlan>()
        };
    }

    /// <summary>
    /// Streams the archive into a fresh temporary folder, checks its checksum, extracts according
    /// to the URL suffix and replaces the binary in the application folder. On Unix-like systems it
    /// then marks the binary executable. The temporary folder is removed in the finally block
    /// whether the attempt succeeded or failed.
    /// </summary>
    private async Task DownloadAndExtractPlanAsync(FfmpegDownloadPlan plan, DownloadStatus status)
    {
        status.ActiveDownloadUrl = plan.Url;
        status.LastAttemptedDownloadUrl = plan.Url;
        LogMessage?.Invoke(this, $"Downloading FFmpeg from {plan.Url} for {RuntimeInformation.ProcessArchitecture}...");

        // A new GUID-named folder per attempt keeps concurrent or failed attempts apart and gives
        // tar an empty folder to search after extraction.
        var tempDir = Path.Combine(Path.GetTempPath(), $"fileserver_ffmpeg_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);
        var archivePath = Path.Combine(tempDir, "ffmpeg_archive");

        try
        {
            // Reading headers only lets the body be copied to disk in chunks instead of being held
            // in memory.
            using (var response = await _httpClient.GetAsync(plan.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length header this is -1, and the percentage is then left at
                // whatever value it already had.
                var totalBytes = response.Content.Headers.ContentLength ?? -1;

                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    var totalRead = 0L;
                    var buffer = new byte[8192];
                    var isMoreToRead = true;

                    do
                    {
                        var read = await contentStream.ReadAsync(buffer, 0, buffer.Length);
                        if (read == 0)
                        {
                            isMoreToRead = false;
                        }
                        else
                        {
                            await fileStream.WriteAsync(buffer, 0, read);
                            totalRead += read;

                            if (totalBytes > 0)
                            {
                                // The cast truncates; for example, 25,000,000 of 80,000,000 bytes
                                // gives 31.
                                status.ProgressPercentage = (int)((double)totalRead / totalBytes * 100);
                            }
                        }
                    } while (isMoreToRead);
                }
            }

            // Runs before extraction. A mismatch throws InvalidDataException, the finally block
            // deletes the archive, and the caller moves on to the next candidate.
            await VerifyArchiveChecksumIfPublishedAsync(plan, archivePath);

            LogMessage?.Invoke(this, $"Extracting FFmpeg package for {RuntimeInformation.ProcessArchitecture}...");
            // The binary goes into the application folder, which is the first place FindFfmpeg
            // looks.
            var targetPath = Path.Combine(_executableDirectory, plan.BinaryName);

            if (plan.Url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (var archive = new FileStream(archivePath, FileMode.Open))
                using (var zip = new ZipArchive(archive, ZipArchiveMode.Read))
                {
                    // Takes the first entry whose full path ends with the binary name, ignoring
                    // case, so the folder layout inside the zip does not matter.
                    var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(plan.BinaryName, StringComparison.OrdinalIgnoreCase));
                    if (entry == null) throw new Exception("ffmpeg binary not found in zip");

                    // Ensure overwrite
                    if (File.Exists(targetPath)) File.Delete(targetPath);
                    entry.ExtractToFile(targetPath, true);
                }
            }
            else if (plan.Url.EndsWith(".tar.xz", StringComparison.OrdinalIgnoreCase))
            {
                // The archive is unpacked by the system tar program into the same temporary folder
                // that holds the archive.
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "tar",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                process.StartInfo.ArgumentList.Add("-xf");
                process.StartInfo.ArgumentList.Add(archivePath);
                process.StartInfo.ArgumentList.Add("-C");
                process.StartInfo.ArgumentList.Add(tempDir);

                process.Start();
                using var extractGuard = KillAfter(process, TimeSpan.FromMinutes(5));
                // Standard error is read to the end before the wait so its text is available for
                // the exception. The guard kills tar if it runs longer than five minutes.
                var stderr = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                if (process.ExitCode != 0)
                {
                    throw new Exception(string.IsNullOrWhiteSpace(stderr) ? "tar extraction failed" : stderr);
                }

                // Searches every subfolder for a file named exactly "ffmpeg". The downloaded
                // archive is named "ffmpeg_archive", so it cannot match.
                var found = Directory.GetFiles(tempDir, plan.BinaryName, SearchOption.AllDirectories);
                if (found.Length == 0) throw new Exception("ffmpeg binary not found in tar.xz");

                if (File.Exists(targetPath)) File.Delete(targetPath);
                // The file is copied out before the finally block deletes the temporary folder.
                File.Copy(found[0], targetPath, true);
            }
            else
            {
                throw new Exception("Unsupported FFmpeg archive format: " + plan.Url);
            }

            // Set execute permissions for Unix
            if (!plan.IsWindows)
            {
                // Without the execute bit, the "-version" check after the download fails and the
                // candidate is rejected. The chmod exit code is not checked here; a failure only
                // shows up in that later check.
                var startInfo = new ProcessStartInfo("chmod")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                startInfo.ArgumentList.Add("+x");
                startInfo.ArgumentList.Add(targetPath);
                using var chmodProcess = Process.Start(startInfo);
                chmodProcess?.WaitForExit(10000); // 10s timeout
            }
        }
        finally
        {
            // Cleanup errors are ignored so they never replace the real result or exception of the
            // attempt.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    // Best-effort integrity check: hash the downloaded archive and compare against the checksum the
    // release publishes alongside it. Throws on a confirmed mismatch so the candidate handling
    // discards the file; never throws when no checksum exists.
    private async Task VerifyArchiveChecksumIfPublishedAsync(FfmpegDownloadPlan plan, string archivePath)
    {
        // A null value means no checksum was found, and verification is skipped.
        string? expectedHex = null;
        string algorithm = string.Empty;

        try
        {
            // The source is chosen by a substring of the URL. Other sources, such as the macOS
            // zip, leave expectedHex null and are skipped with the log message below.
            if (plan.Url.Contains("johnvansickle.com", StringComparison.OrdinalIgnoreCase))
            {
                // johnvansickle.com publishes a ".md5" companion next to each static archive.
                var md5Text = await _httpClient.GetStringAsync(plan.Url + ".md5");
                // The companion file holds the hash followed by the file name. The first token
                // separated by whitespace is taken, so "<hash>  name.tar.xz" gives "<hash>".
                expectedHex = md5Text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                algorithm = "MD5";
            }
            else if (plan.Url.Contains("github.com/BtbN/", StringComparison.OrdinalIgnoreCase))
            {
                // The release publishes "checksums.sha256" next to its assets. The release directory is
                // derived from the asset URL rather than hardcoding the tag.
                var assetUrl = plan.Url;
                // Everything before the last slash is the release folder; for example, "a/b/c.zip"
                // gives "a/b".
                var releaseUrl = assetUrl[..assetUrl.LastIndexOf('/')];
                // Using the URI's path rather than the raw string keeps any query string out of
                // the file name.
                var fileName = Path.GetFileName(new Uri(assetUrl).AbsolutePath);
                var sumsText = await _httpClient.GetStringAsync(releaseUrl + "/checksums.sha256");
                // Each line has the form "hash name" or "hash *name"; the star that marks binary
                // mode is stripped. Trimming removes a trailing carriage return. The first line
                // whose last column equals the asset name, ignoring case, supplies the hash.
                foreach (var raw in sumsText.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && parts[^1].TrimStart('*').Equals(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        expectedHex = parts[0];
                        break;
                    }
                }
                algorithm = "SHA256";
            }
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke(this, "FFmpeg checksum file could not be fetched (" + ex.Message + "); skipping integrity check.");
            return;
        }

        if (string.IsNullOrWhiteSpace(expectedHex))
        {
            LogMessage?.Invoke(this, "No published checksum available for this FFmpeg package; skipping integrity check.");
            return;
        }

        // Hashes the archive as it streams from disk, so the whole file is never loaded into
        // memory.
        await using var stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hashBytes = algorithm == "MD5"
            ? await MD5.HashDataAsync(stream)
            : await SHA256.HashDataAsync(stream);
        // ToHexString returns uppercase hex. The comparison ignores case, so lowercase published
        // sums still match, and surrounding whitespace is trimmed from the expected value.
        var actualHex = Convert.ToHexString(hashBytes);

        if (!string.Equals(actualHex, expectedHex.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"FFmpeg package {algorithm} mismatch (expected {expectedHex}, got {actualHex.ToLowerInvariant()}); the download was discarded.");
        }

        LogMessage?.Invoke(this, "FFmpeg package " + algorithm + " verified.");
    }

    /// <summary>
    /// Mutates the shared status object. The install path lookup may start an ffmpeg "-version"
    /// process, and the active URL is cleared whenever no download is running.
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

    /// <summary>
    /// The candidate list is copied too, so changes a caller makes to the copy never reach the
    /// shared object.
    /// </summary>
    private DownloadStatus CloneDownloadStatus(DownloadStatus status)
    {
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
    /// An unrooted path is a bare name that PATH resolved. A rooted path that starts with the
    /// application folder (ignoring case) is local. For example, "ffmpeg" gives "PATH", and
    /// "&lt;appdir&gt;/ffmpeg" gives "Application folder".
    /// </summary>
    private string? DescribeInstalledSource(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath)) return null;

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
    /// IsWindows only decides whether the chmod step is skipped after extraction.
    /// </summary>
    private readonly record struct FfmpegDownloadPlan(string Url, string BinaryName, bool IsWindows);

    /// <summary>
    /// A mutable status record. Platform and Architecture are filled in at construction and
    /// refreshed by EnrichDownloadStatus.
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
    /// Disposes the registration first, which waits for a kill callback that is already running to
    /// finish. It then disposes the token source, which stops the pending timer.
    /// </summary>
    private sealed class KillGuard : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private readonly CancellationTokenRegistration _registration;

        public KillGuard(CancellationTokenSource cts, CancellationTokenRegistration registration)
        {
            _cts = cts;
            _registration = registration;
        }

        public void Dispose()
        {
            _registration.Dispose();
            _cts.Dispose();
        }
    }

    /// <summary>
    /// A readonly struct; a default instance has no owner, so its Dispose does nothing. Every copy
    /// refers to the same owner, so only one copy may be disposed.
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

    /// <summary>
    /// AcquireTranscodeLeaseAsync returns this boxed as IDisposable, so each call's result releases
    /// one transcode slot when disposed.
    /// </summary>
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
    /// Returns the output path and a null error on success, or null and an error that is cut to its
    /// last 200 characters. The lease is held from after the install check until the method
    /// returns, which covers the probe, every seek and the fallback.
    /// </summary>
    public async Task<(string? path, string? error)> GenerateThumbnailFileWithErrorAsync(string inputPath, string outputPath, int? timeSeconds = null)
    {
        // The fallback path is fixed here and used for every ffmpeg run below.
        var ffmpegPath = _ffmpegPath ?? Path.Combine(_executableDirectory, RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ffmpeg.exe" : "ffmpeg");

        if (!IsInstalled)
        {
            return (null, "FFmpeg not installed");
        }

        using var _ = await AcquireThumbnailLeaseAsync();

        // The header check only decides whether to log a message; generation goes ahead either
        // way. Files shorter than four bytes log nothing.
        if (File.Exists(inputPath))
        {
            try
            {
                await using var stream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                var header = new byte[64];
                var read = await stream.ReadAsync(header, 0, header.Length);
                if (read >= 4 && !LooksLikeProbablyVideoContainer(header.AsSpan(0, read)))
                {
                    LogMessage?.Invoke(this, $"FFmpeg thumbnail header probe did not match a common container for '{Path.GetFileName(inputPath)}'; trying FFmpeg anyway.");
                }
            }
            catch
            {
                // Header probe is diagnostic only; never block thumbnail generation.
            }
        }

        var seekTimes = await BuildSeekTimesAsync(ffmpegPath, inputPath, timeSeconds);
        // Work happens in GUID-named temporary files, so outputPath is only ever replaced by a
        // frame that has been accepted in full.
        var tempOutputFile = Path.Combine(Path.GetTempPath(), $"thumb_{Guid.NewGuid():N}.jpg");
        var darkCandidate = Path.Combine(Path.GetTempPath(), $"thumb_dark_{Guid.NewGuid():N}.jpg");
        string? lastFfmpegError = null;

        try
        {
            foreach (var seconds in seekTimes)
            {
                // Removes the file left by the previous seek, so the existence check below
                // reflects only this run.
                if (File.Exists(tempOutputFile))
                {
                    File.Delete(tempOutputFile);
                }

                var (success, ffmpegError) = await RunThumbnailCommandAsync(ffmpegPath, inputPath, tempOutputFile, seconds);
                if (!string.IsNullOrWhiteSpace(ffmpegError))
                {
                    lastFfmpegError = ffmpegError;
                }

                if (success && File.Exists(tempOutputFile))
                {
                    // An explicit time accepts whatever frame comes back, even a black one;
                    // automatic seeks reject dark frames and move on.
                    if (timeSeconds.HasValue || !IsMostlyBlack(tempOutputFile))
                    {
                        var outDir = Path.GetDirectoryName(outputPath);
                        if (!string.IsNullOrWhiteSpace(outDir))
                        {
                            Directory.CreateDirectory(outDir);
                        }

                        File.Move(tempOutputFile, outputPath, overwrite: true);
                        return (outputPath, null);
                    }

                    // Only the first dark frame is kept as the spare.
                    if (!File.Exists(darkCandidate))
                    {
                        File.Copy(tempOutputFile, darkCandidate, overwrite: true);
                    }

                    // This replaces any ffmpeg error text, so the reported reason is the darkness
                    // of the frames.
                    lastFfmpegError = "FFmpeg only produced dark frames for tested seek positions.";
                    File.Delete(tempOutputFile);
                }
            }

            // If every seek produced near-black frames, still ship the first valid frame — a dark
            // thumbnail beats a permanent placeholder list item.
            if (File.Exists(darkCandidate))
            {
                var outDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outDir))
                {
                    Directory.CreateDirectory(outDir);
                }

                File.Move(darkCandidate, outputPath, overwrite: true);
                return (outputPath, null);
            }
        }
        catch (Exception ex)
        {
            // A file or process exception returns at once, without trying the fallback below.
            LogMessage?.Invoke(this, "FFmpeg error: " + ex.Message);
            return (null, ex.Message);
        }
        finally
        {
            // The finally block runs before the fallback. After a successful Move, the temporary
            // file no longer exists.
            if (File.Exists(tempOutputFile))
            {
                File.Delete(tempOutputFile);
            }

            if (File.Exists(darkCandidate))
            {
                File.Delete(darkCandidate);
            }
        }

        // Last resort: fall back to the video thumbnail service.
        try
        {
            // Reached only when no seek produced any frame. The returned bytes are written to
            // outputPath as they are.
            var fallback = await VideoThumbnailService.ExtractThumbnailFromFileAsync(inputPath, ThumbnailMaxWidth).ConfigureAwait(false);
            if (fallback is not null && fallback.Length > 0)
            {
                var outDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outDir))
                {
                    Directory.CreateDirectory(outDir);
                }

                await File.WriteAllBytesAsync(outputPath, fallback).ConfigureAwait(false);
                return (outputPath, null);
            }
        }
        catch
        {
            // Keep prior error string from FFmpeg attempts.
        }

        // For example, a 350-character error becomes its last 200 characters. The result is null
        // when nothing was recorded.
        return (null, lastFfmpegError is { Length: > 200 } ? lastFfmpegError[^200..] : lastFfmpegError);
    }

    // Conservative magic-byte probe for common thumbnail sources; empty/unknown is still allowed.
    private static bool LooksLikeProbablyVideoContainer(ReadOnlySpan<byte> data)
    {
        // Fewer than four bytes is too short for any of the signatures below.
        if (data.Length < 4)
        {
            return false;
        }

        // "ftyp" is searched anywhere in the header because a box size comes before it. The other
        // signatures are checked at offset 0. Any file whose first byte is 0x47 also matches.
        if (ContainsAscii(data, "ftyp") ||
            HasAsciiAt(data, 0, "RIFF") ||
            HasAsciiAt(data, 0, "OggS") ||
            HasAsciiAt(data, 0, "FLV") ||
            (data[0] == 0x1A && data[1] == 0x45 && data[2] == 0xDF && data[3] == 0xA3) || // Matroska
            (data[0] == 0x30 && data[1] == 0x26 && data[2] == 0xB2 && data[3] == 0x75) || // ASF/WMV
            (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x01 && (data[3] == 0xBA || data[3] == 0xB3)) || // MPEG PS
            data[0] == 0x47) // MPEG-TS sync byte
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each char is cast to a byte, so only ASCII values compare meaningfully. An out-of-range
    /// offset returns false instead of throwing.
    /// </summary>
    private static bool HasAsciiAt(ReadOnlySpan<byte> data, int offset, string value)
    {
        if (offset < 0 || data.Length < offset + value.Length)
        {
            return false;
        }

        for (var i = 0; i < value.Length; i++)
        {
            if (data[offset + i] != (byte)value[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A plain scan at every offset, which is enough for the 64-byte header.
    /// </summary>
    private static bool ContainsAscii(ReadOnlySpan<byte> data, string value)
    {
        if (data.Length < value.Length)
        {
            return false;
        }

        for (var i = 0; i <= data.Length - value.Length; i++)
        {
            if (HasAsciiAt(data, i, value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The cached path is checked again by running it. If that fails, both locations are searched
    /// again, so a deleted binary is noticed and one added later is found.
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
    /// Success means "-version" exits with code 0 within two seconds. Any failure to start, such as
    /// a missing file, no execute permission or the wrong architecture, returns false.
    /// </summary>
    private static bool CanExecuteFfmpeg(string executablePath)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.StartInfo.ArgumentList.Add("-version");

            process.Start();
            // A run that takes more than two seconds counts as unusable, and its process tree is
            // killed.
            if (!process.WaitForExit(2000))
            {
                try { process.Kill(true); } catch { }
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
    /// Produces bytes by writing the thumbnail to a temporary file and reading it back. The finally
    /// block deletes that file even when an exception is thrown.
    /// </summary>
    public async Task<(byte[]? bytes, string? error)> GenerateThumbnailWithErrorAsync(string inputPath, int? timeSeconds = null)
    {
        var tempOutputFile = Path.Combine(Path.GetTempPath(), $"thumbbuf_{Guid.NewGuid():N}.jpg");
        try
        {
            var (path, error) = await GenerateThumbnailFileWithErrorAsync(inputPath, tempOutputFile, timeSeconds);
            if (path == null)
            {
                return (null, error);
            }

            var bytes = await File.ReadAllBytesAsync(path);
            return (bytes, null);
        }
        finally
        {
            if (File.Exists(tempOutputFile))
            {
                File.Delete(tempOutputFile);
            }
        }
    }

    /// <summary>
    /// Logs the error and returns only the bytes, so callers see null on failure with no reason
    /// attached.
    /// </summary>
    public async Task<byte[]?> GenerateThumbnailAsync(string inputPath, int? timeSeconds = null)
    {
        var (bytes, error) = await GenerateThumbnailWithErrorAsync(inputPath, timeSeconds);
        if (error != null)
        {
            LogMessage?.Invoke(this, $"FFmpeg [{Path.GetFileName(inputPath)}]: {error}");
        }

        return bytes;
    }

    /// <summary>
    /// Logs the error and returns only the path, which is null on failure.
    /// </summary>
    public async Task<string?> GenerateThumbnailFileAsync(string inputPath, string outputPath, int? timeSeconds = null)
    {
        var (path, error) = await GenerateThumbnailFileWithErrorAsync(inputPath, outputPath, timeSeconds);
        if (error != null)
        {
            LogMessage?.Invoke(this, $"FFmpeg [{Path.GetFileName(inputPath)}]: {error}");
        }

        return path;
    }

    /// <summary>
    /// Not gated by a thumbnail lease; only the shared probe semaphore limits it. It returns null
    /// when ffmpeg is missing or no duration could be parsed.
    /// </summary>
    public async Task<double?> GetMediaDurationSecondsAsync(string inputPath)
    {
        if (!IsInstalled)
        {
            return null;
        }

        var ffmpegPath = ResolveInstalledFfmpegPath();
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            return null;
        }

        return await TryReadDurationSecondsAsync(ffmpegPath, inputPath);
    }

    /// <summary>
    /// Writes the bytes to a temporary file so ffmpeg can open them by path. Null or empty input is
    /// rejected before anything is written.
    /// </summary>
    public async Task<(byte[]? bytes, string? error)> GenerateThumbnailFromBytesWithErrorAsync(byte[] inputBytes, string? extension = null, int? timeSeconds = null)
    {
        if (inputBytes == null || inputBytes.Length == 0)
        {
            return (null, "Input video bytes are empty");
        }

        // For example, null gives ".bin" and "mp4" gives ".mp4" before the extension is sanitised.
        var normalizedExt = string.IsNullOrWhiteSpace(extension) ? ".bin" : extension;
        if (!normalizedExt.StartsWith('.'))
        {
            normalizedExt = "." + normalizedExt;
        }

        // The "x" prefix makes the argument a file name whose extension is the value being
        // checked; an empty result falls back to ".bin".
        normalizedExt = MobileAssetService.SafeExtension("x" + normalizedExt);
        if (normalizedExt.Length == 0) normalizedExt = ".bin";

        var tempInputFile = Path.Combine(Path.GetTempPath(), $"ffmpeg_in_{Guid.NewGuid():N}{normalizedExt}");
        try
        {
            await File.WriteAllBytesAsync(tempInputFile, inputBytes);
            return await GenerateThumbnailWithErrorAsync(tempInputFile, timeSeconds);
        }
        finally
        {
            if (File.Exists(tempInputFile))
            {
                File.Delete(tempInputFile);
            }
        }
    }

    public async Task<byte[]?> GenerateThumbnailFromBytesAsync(byte[] inputBytes, string? extension = null, int? timeSeconds = null)
    {
        var (bytes, error) = await GenerateThumbnailFromBytesWithErrorAsync(inputBytes, extension, timeSeconds);
        if (error != null)
        {
            LogMessage?.Invoke(this, $"FFmpeg [in-memory-input]: {error}");
        }

        return bytes;
    }

    /// <summary>
    /// For a 100-second video, max is floor(99.25) = 99 and the order is 12, 25, 40, 60, 78, 1, 2,
    /// 0. For 3 seconds, max is 2; the percentage points give 0, 1, 1, 2, 2 and the duplicates drop
    /// out, leaving 0, 1, 2. An unknown duration, or one of 1 second or less, gives 1, 2, 4, 8, 0.
    /// </summary>
    private async Task<int[]> BuildSeekTimesAsync(string executable, string inputPath, int? timeSeconds)
    {
        if (timeSeconds.HasValue)
        {
            // An explicit time gives a single attempt, and negative values are clamped to 0.
            return new[] { Math.Max(0, timeSeconds.Value) };
        }

        var duration = await TryReadDurationSecondsAsync(executable, inputPath);
        var candidates = new List<int>();
        var seen = new HashSet<int>();

        // The set drops duplicates while the list keeps the order in which times were first added.
        void Add(int seconds)
        {
            var normalized = Math.Max(0, seconds);
            if (seen.Add(normalized))
            {
                candidates.Add(normalized);
            }
        }

        if (duration.HasValue && duration.Value > 1)
        {
            // The 0.75-second margin keeps every seek before the end so that a frame can still be
            // decoded there.
            var max = Math.Max(0, (int)Math.Floor(duration.Value - 0.75));
            var percentages = new[] { 0.12, 0.25, 0.40, 0.60, 0.78 };
            foreach (var p in percentages)
            {
                Add(Math.Min(max, (int)Math.Round(duration.Value * p)));
            }

            // Fixed early-seek fallbacks.
            Add(Math.Min(max, 1));
            Add(Math.Min(max, 2));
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
    /// Runs ffmpeg with an input and no output, reads the "Duration:" line it prints on standard
    /// error, and ignores the exit code. If more than one line parses, the last one wins.
    /// </summary>
    private async Task<double?> TryReadDurationSecondsAsync(string executable, string inputPath)
    {
        var probeGateHeld = false;
        try
        {
            await ProbeGate.WaitAsync().ConfigureAwait(false);
            // The flag is set only after the wait succeeds, so the finally block releases only a
            // permit that was actually taken.
            probeGateHeld = true;

            double? durationSeconds = null;
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executable,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.StartInfo.ArgumentList.Add("-hide_banner");
            process.StartInfo.ArgumentList.Add("-nostats");
            process.StartInfo.ArgumentList.Add("-nostdin");
            AddSafeInput(process.StartInfo.ArgumentList, inputPath);

            process.Start();
            // The loop ends when standard error closes; the guard kills ffmpeg if that takes
            // longer than the thumbnail timeout.
            using var probeGuard = KillAfter(process, ThumbnailTimeout);
            while (true)
            {
                var line = await process.StandardError.ReadLineAsync().ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }

                if (TryParseDurationLine(line, out var parsed))
                {
                    durationSeconds = parsed;
                }
            }

            await process.WaitForExitAsync().ConfigureAwait(false);
            return durationSeconds;
        }
        catch
        {
            // Duration probing is a best-effort fallback; failing to parse should not block thumbnails.
        }
        finally
        {
            if (probeGateHeld)
            {
                ProbeGate.Release();
            }
        }

        return null;
    }

    /// <summary>
    /// Placing -ss before the input makes ffmpeg seek the input before decoding. The command keeps
    /// only the first video stream, drops audio, subtitle and data streams, and writes a single
    /// JPEG frame. Success also requires a non-empty output file.
    /// </summary>
    private async Task<(bool success, string? error)> RunThumbnailCommandAsync(string executable, string inputPath, string outputPath, int timeSeconds)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = executable,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        // Build args without shell quoting concerns.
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
        // Invariant formatting keeps the seconds as plain digits whatever the current culture.
        process.StartInfo.ArgumentList.Add(timeSeconds.ToString(CultureInfo.InvariantCulture));
        AddSafeInput(process.StartInfo.ArgumentList, inputPath);
        process.StartInfo.ArgumentList.Add("-map");
        process.StartInfo.ArgumentList.Add("0:v:0");
        process.StartInfo.ArgumentList.Add("-an");
        process.StartInfo.ArgumentList.Add("-sn");
        process.StartInfo.ArgumentList.Add("-dn");
        process.StartInfo.ArgumentList.Add("-frames:v");
        process.StartInfo.ArgumentList.Add("1");
        process.StartInfo.ArgumentList.Add("-vf");
        // Width becomes min(960, input width), and a height of -2 keeps the aspect ratio rounded
        // to an even number. For example, 1920x1080 becomes 960x540, and 640x360 stays as it is.
        process.StartInfo.ArgumentList.Add(
            $"scale='min({ThumbnailMaxWidth},iw)':-2:flags=fast_bilinear");
        process.StartInfo.ArgumentList.Add("-q:v");
        // In ffmpeg's JPEG quality scale a lower number means higher quality, and 4 is near the
        // high-quality end.
        process.StartInfo.ArgumentList.Add("4");
        process.StartInfo.ArgumentList.Add("-f");
        process.StartInfo.ArgumentList.Add("image2");
        process.StartInfo.ArgumentList.Add(Path.GetFullPath(outputPath));

        process.Start();
        using var killGuard = KillAfter(process, ThumbnailTimeout);

        // Standard error is drained while the process runs so ffmpeg never blocks on a full pipe,
        // and only the last 4096 characters are kept.
        var stderrTask = ReadProcessOutputTailAsync(process.StandardError, 4096);

        await Task.WhenAll(process.WaitForExitAsync(), stderrTask);
        // The task has already finished after WhenAll, so reading Result does not block.
        var stderr = stderrTask.Result;

        // An exit code of 0 with an empty or missing file still counts as a failure.
        var ok = process.ExitCode == 0 && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
        if (ok)
        {
            return (true, null);
        }

        // With no error text, the message reports the exit code and seek time instead; otherwise
        // the last 400 characters are kept.
        var msg = string.IsNullOrWhiteSpace(stderr)
            ? $"FFmpeg exited with code {process.ExitCode} while generating thumbnail at {timeSeconds}s."
            : (stderr.Length > 400 ? stderr[^400..] : stderr);

        return (false, msg);
    }

    // Bounds concurrent ffmpeg invocations to MaxConcurrentThumbnailJobs. A released slot is handed
    // over directly to the next waiter, so the counter never drops below zero or exceeds the limit
    // while waiters are still queued.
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

            // Waiters have no timeout and no cancellation; each waits until a release or a limit
            // increase reaches it.
            waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _thumbnailWaiters.Enqueue(waiter);
        }

        await waiter.Task.ConfigureAwait(false);
        return new ThumbnailLease(this);
    }

    /// <summary>
    /// Waiters whose task was cancelled are dequeued and dropped. Handing the slot to a live waiter
    /// leaves the counter unchanged because ownership moves with it; only when no one is waiting is
    /// the counter decremented, clamped at zero. The waiter is woken after the lock is left.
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
                {
                    break;
                }

                next = null;
            }

            if (next is null)
            {
                _activeThumbnailJobs = Math.Max(0, _activeThumbnailJobs - 1);
            }
        }

        next?.TrySetResult(true);
    }

    /// <summary>
    /// Works the same way as ReleaseThumbnailLease, but on the transcode slot, counter and queue.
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
                {
                    break;
                }

                next = null;
            }

            if (next is null)
            {
                _activeTranscodeJobs = Math.Max(0, _activeTranscodeJobs - 1);
            }
        }

        next?.TrySetResult(true);
    }

    /// <summary>
    /// For example, "Duration: 00:01:30.50, start: 0.000000, bitrate: 1000 kb/s" is cut at the
    /// first comma to "00:01:30.50", which gives 90.5 seconds. "N/A" fails to parse, and a zero
    /// duration is rejected.
    /// </summary>
    private static bool TryParseDurationLine(string line, out double durationSeconds)
    {
        durationSeconds = 0;
        var marker = "Duration:";
        var idx = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return false;
        }

        var raw = line[(idx + marker.Length)..].Trim();
        var commaIdx = raw.IndexOf(',');
        if (commaIdx >= 0)
        {
            raw = raw[..commaIdx].Trim();
        }

        // Expected forms: HH:MM:SS.micro or N/A
        if (!TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out var parsed) || parsed.TotalSeconds <= 0)
        {
            return false;
        }

        durationSeconds = parsed.TotalSeconds;
        return true;
    }

    /// <summary>
    /// Reads the stream to the end but keeps only its last maxChars characters. For example, with
    /// maxChars 4096, a tail of 4000 characters and a read of 1024, the first 928 characters are
    /// removed before appending. A maxChars of 0 or less drains the stream and returns an empty
    /// string.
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
            {
                break;
            }

            // The buffer holds at most 1024 characters, so this branch can only be taken when
            // maxChars is 1024 or less.
            if (read >= maxChars)
            {
                tail.Clear();
                tail.Append(buffer, read - maxChars, maxChars);
                continue;
            }

            var overflow = tail.Length + read - maxChars;
            if (overflow > 0)
            {
                tail.Remove(0, overflow);
            }

            tail.Append(buffer, 0, read);
        }

        return tail.ToString();
    }

    /// <summary>
    /// Returns false when Skia is unusable or decoding throws, so the frame is accepted. A frame
    /// that fails to decode returns true and is only kept as the dark spare. Every fourth pixel in
    /// each direction is sampled; for example, 960x540 gives 240x135 = 32,400 samples.
    /// </summary>
    private bool IsMostlyBlack(string jpegPath)
    {
        if (!SkiaSupport.IsUsable)
        {
            return false;
        }

        try
        {
            using var stream = File.OpenRead(jpegPath);
            using var decoded = SKBitmap.Decode(stream);
            if (decoded is null)
            {
                return true;
            }

            long sumLuma = 0;
            var total = decoded.Width * decoded.Height;
            const int step = 4;
            var samples = 0;

            for (var y = 0; y < decoded.Height; y += step)
            {
                for (var x = 0; x < decoded.Width; x += step)
                {
                    var c = decoded.GetPixel(x, y);
                    // Weights red, green and blue by 0.299, 0.587 and 0.114, truncating each
                    // pixel's luma to an integer before it is added.
                    sumLuma += (long)(c.Red * 0.299 + c.Green * 0.587 + c.Blue * 0.114);
                    samples++;
                }
            }

            // The average runs from 0 to 255, and the threshold of 15 rejects only frames that are
            // nearly all black.
            var average = sumLuma / (double)samples;

            // Treat very dark frames as black. Keep threshold conservative so dark interiors still pass.
            return average < 15.0;
        }
        catch
        {
            return false;
        }
    }
}
