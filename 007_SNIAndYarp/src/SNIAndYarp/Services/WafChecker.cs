/*
 * Ensures a WAF folder of downloaded views exists beside the process working directory, fetching
 * and unpacking a zip when it is missing. The zip goes to a uniquely named temp file and is
 * extracted into a uniquely named sibling directory. That directory is then renamed to WAF, so the
 * folder appears only once extraction is complete. An Interlocked flag keeps to one download at a
 * time and is reset in finally, so a later call can try again after a failure.
 */
using SNIAndYarp.Helpers;
using System.IO.Compression;

namespace SNIAndYarp.Services
{
    public class WafChecker
    {
        private const string WafFolder = "WAF";
        private static string ZipUrl => Secrets.TryGet("WAF_VIEWS_URL") ?? "https://downloads.example/WAF.zip";
        private static int _downloading;

        /// <summary>
        /// Fire-and-forget; failures are logged inside EnsureDownloadedAsync.
        /// </summary>
        public static void StartWafDownload() => _ = EnsureDownloadedAsync();

        public static async Task EnsureDownloadedAsync()
        {
            if (Directory.Exists(WafFolder))
            {
                return;
            }

            // A concurrent caller returns at once without waiting, so it may return before the
            // folder exists.
            if (Interlocked.Exchange(ref _downloading, 1) == 1)
            {
                return;
            }

            var zipPath = Path.Combine(Path.GetTempPath(), $"WAF-{Guid.NewGuid():N}.zip");
            // Resolved against the current directory like WafFolder, so the later Directory.Move
            // renames within the same parent.
            var extractPath = Path.GetFullPath($"{WafFolder}.{Guid.NewGuid():N}.tmp");

            try
            {
                // Checked again after taking the flag, since another call may have finished
                // between the first check and the exchange.
                if (Directory.Exists(WafFolder))
                {
                    return;
                }

                using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) })
                using (var response = await client.GetAsync(ZipUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();

                    // CreateNew throws if the file already exists.
                    await using var fs = new FileStream(
                        zipPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None);

                    await response.Content.CopyToAsync(fs).ConfigureAwait(false);
                }

                ZipFile.ExtractToDirectory(zipPath, extractPath);
                try
                {
                    // If WAF already exists when the move fails, the exception is ignored and
                    // finally removes the extracted copy.
                    Directory.Move(extractPath, WafFolder);
                }
                catch (IOException) when (Directory.Exists(WafFolder))
                {
                }
            }
            catch (Exception ex)
            {
                // A failed or cancelled download or extraction is only logged.
                AppLogger.LogError(ex, "WAF download failed; it is retried on the next start.");
            }
            finally
            {
                // Each cleanup step has its own try, so one failure does not skip the other or the
                // flag reset.
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
                try { if (Directory.Exists(extractPath)) Directory.Delete(extractPath, recursive: true); } catch { }
                Interlocked.Exchange(ref _downloading, 0);
            }
        }
    }
}
