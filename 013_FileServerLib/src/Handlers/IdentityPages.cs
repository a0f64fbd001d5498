namespace FileServerLib.Handlers;

/// <summary>Pages of the invitation registration: the problem message (expired invitation, already used or revoked) and the account creation form.</summary>
internal static class IdentityPages
{
    /// <summary>
    /// The stylesheet is shared by both pages and inserted unencoded into the style element. Light
    /// variables sit on :root. data-theme='dark' switches to the dark set, and 'auto' follows the
    /// browser's prefers-color-scheme through the media query. Any other theme value matches
    /// neither rule, so the page stays light. .error stays hidden until the form script's fail adds
    /// the active class, and .btn[disabled] dims the button while a request is pending.
    /// overflow-wrap:anywhere lets a long unbroken title or problem message wrap inside the 400px
    /// card instead of overflowing it.
    /// </summary>
    private const string Style = """
        :root{--bg:#f8f9fa;--panel:#ffffff;--border:#e1e4e8;--text:#24292e;--muted:#586069;--accent:#0366d6;--btn:#0366d6;--danger:#d73a49;--shadow:0 1px 3px rgba(27,31,35,.12),0 8px 24px rgba(66,74,83,.12);--radius:6px;color-scheme:light}
        [data-theme='dark']{--bg:#0d1117;--panel:#161b22;--border:#30363d;--text:#c9d1d9;--muted:#8b949e;--accent:#58a6ff;--btn:#1f6feb;--danger:#f85149;--shadow:0 0 transparent;color-scheme:dark}
        @media(prefers-color-scheme:dark){:root[data-theme='auto']{--bg:#0d1117;--panel:#161b22;--border:#30363d;--text:#c9d1d9;--muted:#8b949e;--accent:#58a6ff;--btn:#1f6feb;--danger:#f85149;--shadow:0 0 transparent;color-scheme:dark}}
        *{box-sizing:border-box;margin:0;padding:0}
        html{height:100%}
        body{min-height:100%;font-family:-apple-system,BlinkMacSystemFont,"Segoe UI",Helvetica,Arial,sans-serif;background:var(--bg);color:var(--text);display:flex;align-items:center;justify-content:center;padding:20px}
        .wrap{width:100%;max-width:400px}
        .card{background:var(--panel);border:1px solid var(--border);border-radius:var(--radius);padding:32px;box-shadow:var(--shadow)}
        h1{text-align:center;font-size:22px;font-weight:600;margin-bottom:8px}
        .subtitle{text-align:center;color:var(--muted);font-size:14px;margin-bottom:22px;line-height:1.45}
        .field{margin-bottom:16px}
        label{display:block;font-size:14px;font-weight:600;margin-bottom:6px}
        .hint{font-size:12px;color:var(--muted);margin-top:4px}
        input,button{font-family:inherit}
        input{width:100%;padding:10px 12px;border:1px solid var(--border);border-radius:var(--radius);background:var(--panel);color:var(--text);font-size:14px;outline:none}
        input:focus{border-color:var(--accent)}
        .btn{width:100%;padding:12px;background:var(--btn);border:1px solid var(--btn);border-radius:var(--radius);color:#fff;font-size:14px;font-weight:600;cursor:pointer}
        .btn[disabled]{opacity:.6;cursor:default}
        .error{background:rgba(211,58,73,.1);border:1px solid var(--danger);color:var(--danger);padding:12px;border-radius:var(--radius);font-size:14px;margin-bottom:16px;display:none}
        .error.active{display:block}
        .problem{color:var(--text);font-size:15px;line-height:1.5;text-align:center}
        h1,.problem{overflow-wrap:anywhere}
        .link{text-align:center;margin-top:12px;font-size:13px}
        .link a{display:inline-block;padding:6px 4px;color:var(--accent);text-decoration:none}
        @media(max-width:480px){body{padding:12px}.card{padding:26px 20px}}
        """;

    /// <summary>
    /// A null value becomes an empty string, so callers may pass null. WebUtility.HtmlEncode then
    /// escapes &amp;, &lt;, &gt; and quotes, which lets the result go into element text and into
    /// double-quoted attributes such as data-theme. For example, the message Tom &amp; "Jerry" is
    /// emitted as Tom &amp;amp; &amp;quot;Jerry&amp;quot;.
    /// </summary>
    private static string H(string value) => System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Only title, pageTitle and theme are encoded here. The body and script fragments are inserted
    /// verbatim, so any caller text inside them must already have passed through H, as the problem
    /// message and the password hint do. A null or whitespace theme becomes "auto". The tab title
    /// reads "pageTitle - title", so pageTitle "Invitation" with title "Files" gives "Invitation -
    /// Files". The no-referrer meta stops the browser from sending this page's URL as a Referer
    /// header when the /login link is followed or password-ux.js is fetched. The robots meta asks
    /// crawlers not to index the page or follow its links.
    /// </summary>
    private static string Shell(string title, string theme, string pageTitle, string body, string script) => $"""
        <!DOCTYPE html>
        <html lang="en" data-theme="{H(string.IsNullOrWhiteSpace(theme) ? "auto" : theme)}">
        <head>
        <meta charset="UTF-8">
        <meta name="viewport" content="width=device-width, initial-scale=1.0">
        <meta name="referrer" content="no-referrer">
        <meta name="robots" content="noindex, nofollow">
        <title>{H(pageTitle)} - {H(title)}</title>
        <style>{Style}</style>
        </head>
        <body>
        <div class="wrap"><div class="card">
        <h1>{H(title)}</h1>
        {body}
        </div></div>
        {script}
        </body>
        </html>
        """;

    /// Page for a problem with the invitation (expired, already used, revoked): message and link to the sign-in page.
    public static string InviteProblem(string title, string theme, string message)
        => Shell(title, theme, "Invitation",
              "<div class=\"problem\">" + H(message) + "</div>"
            + "<div class=\"link\"><a href=\"/login\">Go to the sign-in page</a></div>",
            string.Empty);

    /// <summary>Account creation form. The POST goes to the same URL; on success the browser follows the redirect given in the response.</summary>
    public static string InviteForm(string title, string theme, string? passwordHint = null)
        => Shell(title, theme, "Create your account",
              "<div class=\"subtitle\">You have been invited. Choose a username and a password to create your account.</div>\r\n"
            + "<div class=\"error\" id=\"error\" role=\"alert\"></div>\r\n"
            + "<form id=\"inviteForm\" autocomplete=\"on\">\r\n"
            + "  <div class=\"field\">\r\n"
            + "    <label for=\"username\">Username</label>\r\n"
            + "    <input type=\"text\" id=\"username\" name=\"username\" autocomplete=\"username\" maxlength=\"64\" required autofocus>\r\n"
            + "    <div class=\"hint\">3-64 characters: letters, digits and . _ @ + -</div>\r\n"
            + "  </div>\r\n"
            + "  <div class=\"field\">\r\n"
            + "    <label for=\"password\">Password</label>\r\n"
            + "    <input type=\"password\" id=\"password\" name=\"password\" autocomplete=\"new-password\" required>\r\n"
            + "    " + (string.IsNullOrWhiteSpace(passwordHint) ? string.Empty : "<div class=\"hint\" id=\"pwHint\">" + H(passwordHint) + "</div>") + "\r\n"
            + "  </div>\r\n"
            + "  <div class=\"field\">\r\n"
            + "    <label for=\"confirm\">Repeat the password</label>\r\n"
            + "    <input type=\"password\" id=\"confirm\" name=\"confirm\" autocomplete=\"new-password\" required>\r\n"
            + "  </div>\r\n"
            + "  <button type=\"submit\" class=\"btn\" id=\"submit\">Create account</button>\r\n"
            + "</form>\r\n"
            + "<noscript><div class=\"problem\">JavaScript is needed to create the account.</div></noscript>\r\n"
            + "<div class=\"link\"><a href=\"/login\">I already have an account</a></div>",
            "<script src=\"/js/modules/password-ux.js\"></script>\r\n"
          + "<script>\r\n"
          + "(function () {\r\n"
          + "  // Show / hide and an advisory strength meter. Optional: the form works without them, the server decides.\r\n"
          + "  if (window.PasswordUx) {\r\n"
          + "    PasswordUx.enhance(document.getElementById('password'), { hintEl: document.getElementById('pwHint'), group: 'invite' });\r\n"
          + "    PasswordUx.enhance(document.getElementById('confirm'), { toggleOnly: true, group: 'invite' });\r\n"
          + "  }\r\n"
          + "  var form = document.getElementById('inviteForm');\r\n"
          + "  var errorEl = document.getElementById('error');\r\n"
          + "  var button = document.getElementById('submit');\r\n"
          + "  function fail(message) { errorEl.textContent = message; errorEl.classList.add('active'); button.disabled = false; }\r\n"
          + "  form.addEventListener('submit', function (e) {\r\n"
          + "    e.preventDefault();\r\n"
          + "    errorEl.classList.remove('active');\r\n"
          + "    var password = document.getElementById('password').value;\r\n"
          + "    var confirm = document.getElementById('confirm').value;\r\n"
          + "    if (password !== confirm) { fail('The two passwords do not match.'); return; }\r\n"
          + "    button.disabled = true;\r\n"
          + "    fetch(location.pathname, {\r\n"
          + "      method: 'POST',\r\n"
          + "      headers: { 'Content-Type': 'application/json' },\r\n"
          + "      body: JSON.stringify({ username: document.getElementById('username').value, password: password, passwordConfirm: confirm })\r\n"
          + "    }).then(function (r) { return r.json().catch(function () { return {}; }); }).then(function (data) {\r\n"
          + "      if (data && data.success) {\r\n"
          + "        var target = data.data && data.data.redirect;\r\n"
          + "        location.href = (typeof target === 'string' && target.charAt(0) === '/' && target.charAt(1) !== '/') ? target : '/';\r\n"
          + "      } else {\r\n"
          + "        fail((data && data.message) || 'The account could not be created.');\r\n"
          + "      }\r\n"
          + "    }).catch(function () { fail('Connection error. Please try again.'); });\r\n"
          + "  });\r\n"
          + "})();\r\n"
          + "</script>");
}
