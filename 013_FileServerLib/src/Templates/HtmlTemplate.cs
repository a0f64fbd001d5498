namespace FileServerLib.Templates;

public static partial class HtmlTemplate
{
    /// <summary>
    /// Inline script placed at the end of the &lt;body&gt; in CDN pages. After the load, if the
    /// bundle has run (window.Shell exists) it does nothing and the cookie stays. If the
    /// bundle failed to load or is older than this server (e.g. an outdated CDN), it marks the
    /// cookie <c>fs_assets=local</c> and reloads the page, so the server can serve its own
    /// files instead of the CDN ones. If the cookie can't be set
    /// (blocked cookies) or is already there, it doesn't reload, avoiding loops.
    /// </summary>
    private const string CdnBundleCheckScript = @"
(function () {
  window.addEventListener('load', function () {
    setTimeout(function () {
      if (window.Shell) return;
      if (document.cookie.indexOf('fs_assets=local') !== -1) return;
      try {
        document.cookie = 'fs_assets=local; path=/; max-age=3600; SameSite=Lax' + (location.protocol === 'https:' ? '; Secure' : '');
      } catch (e) { return; }
      if (document.cookie.indexOf('fs_assets=local') === -1) return;      // cookies are blocked: do not reload in a loop
      console.warn('The interface files from the CDN are older than this server (or could not be loaded): using the files of this server.');
      location.reload();
    }, 300);
  });
})();
";
}
