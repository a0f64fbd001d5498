/*
 * Serves login, logout and token-check endpoints shaped like Immich's auth API, backed by the user
 * manager held in the base class. Login reads a JSON body with email and password and
 * authenticates using client info parsed from the request. On success it returns the session token
 * in the JSON body and also in an immich_access_token cookie. Logout and validation read the token
 * back through base-class helpers.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers.Immich
{
    public class ImmichAuthHandlers : ImmichHandlerBase
    {
        /// <summary>
        /// Passes null as the second base argument because these handlers only need the user
        /// manager.
        /// </summary>
        public ImmichAuthHandlers(UserManager userManager) : base(userManager, null) { }

        public async Task HandleLoginAsync(HttpListenerContext ctx)
        {
            if (ctx.Request.HttpMethod != "POST") { ctx.Response.StatusCode = 405; await SendJson(ctx.Response, new { message = "Method not allowed" }); return; }

            string body;
            using (var reader = new System.IO.StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();

            // Malformed JSON is swallowed by the empty catch, which leaves both values null so the
            // request gets the 400 below instead of throwing.
            string? email = null, password = null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("email", out var e))    email    = e.GetString();
                if (doc.RootElement.TryGetProperty("password", out var p)) password = p.GetString();
            }
            catch { }

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                { ctx.Response.StatusCode = 400; await SendJson(ctx.Response, new { message = "Email and password are required" }); return; }

            var (deviceType, os, appVersion) = ParseSessionClientInfo(ctx.Request);
            var result = _userManager.Authenticate(email, password, deviceType, os, appVersion);
            if (!result.Success && email.Contains('@'))
            {
                var u = email.Split('@')[0];
                if (!string.IsNullOrEmpty(u)) result = _userManager.Authenticate(u, password, deviceType, os, appVersion);
            }
            if (!result.Success || result.User == null)
                { ctx.Response.StatusCode = 401; await SendJson(ctx.Response, new { message = "Incorrect email or password" }); return; }

            var user        = result.User;
            // Falls back to an empty string when the manager returned no session token, and that
            // empty value then goes into both the cookie and the body.
            var accessToken = result.SessionToken ?? "";
            // A username without '@' gets "@localhost" appended so userEmail looks like an
            // address, for example "alice" becomes "alice@localhost".
            var email2      = user.Username.Contains('@') ? user.Username : user.Username + "@localhost";
            var uuid        = UsernameToUuid(user.Username);

            // The token is URL-escaped for the cookie value, and HttpOnly keeps page scripts from
            // reading it.
            ctx.Response.Headers.Add("Set-Cookie",
                $"immich_access_token={Uri.EscapeDataString(accessToken)}; Path=/; HttpOnly; SameSite=Lax");

            await SendJson(ctx.Response, new
            {
                accessToken,
                userId    = uuid,
                userEmail = email2,
                name      = user.Username,
                isAdmin   = user.Permissions == FilePermission.Admin,
                profileImagePath      = "",
                shouldChangePassword  = user.MustChangePassword,
                deviceType  = null as string,
                isPasswordChanged = true,
            });
        }

        public async Task HandleLogoutAsync(HttpListenerContext ctx)
        {
            var token = GetBearerToken(ctx.Request);
            // Without a bearer token nothing is revoked, but the response still reports success.
            if (!string.IsNullOrEmpty(token)) _userManager.Logout(token);
            await SendJson(ctx.Response, new { successful = true, redirectUri = "/login" });
        }

        public async Task HandleValidateTokenAsync(HttpListenerContext ctx)
        {
            var user = GetAuthenticatedUser(ctx.Request);
            // The 401 body carries message, statusCode and error fields.
            if (user == null) { ctx.Response.StatusCode = 401; await SendJson(ctx.Response, new { message = "Unauthorized", statusCode = 401, error = "Unauthorized" }); return; }
            await SendJson(ctx.Response, new { authStatus = true });
        }
    }
}
