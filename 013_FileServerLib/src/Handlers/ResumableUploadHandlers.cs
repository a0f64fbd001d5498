using System;
using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    /// <summary>
    /// /api/upload/resumable: POST ?path=&amp;fileName= with Upload-Length starts a session,
    /// HEAD/GET ?id= reports its offset, PATCH ?id= with Upload-Offset appends a chunk (the last one
    /// publishes the file), DELETE ?id= abandons it.
    /// </summary>
    public class ResumableUploadHandlers
    {
        private readonly UploadSessionService _sessions;
        private readonly CacheService _cacheService;
        private readonly FileHandlers _fileHandlers;

        public ResumableUploadHandlers(UploadSessionService sessions, CacheService cacheService, FileHandlers fileHandlers)
        {
            _sessions = sessions;
            _cacheService = cacheService;
            _fileHandlers = fileHandlers;
        }

        public async Task HandleAsync(HttpListenerContext context, User? user)
        {
            if (user == null)
            {
                await HttpHelpers.SendApiErrorAsync(context, 401, "Sign in first");
                return;
            }
            var request = context.Request;
            var owner = user.Username;
            context.Response.Headers["Cache-Control"] = "no-store";

            if (request.HttpMethod == "POST")
            {
                if (!long.TryParse(request.Headers["Upload-Length"] ?? request.QueryString["length"], out var length))
                {
                    await HttpHelpers.SendApiErrorAsync(context, 400, "Upload-Length is required");
                    return;
                }
                var target = _sessions.CheckTarget(request.QueryString["path"] ?? "/", request.QueryString["fileName"] ?? string.Empty);
                var overwrite = (request.Headers["Upload-Overwrite"] ?? request.QueryString["overwrite"]) is "1" or "true";
                var session = _sessions.Create(owner, target, length, overwrite, request.Headers["Upload-Checksum"]);
                context.Response.StatusCode = 201;
                await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
                {
                    id = session.Id,
                    offset = 0L,
                    length = session.Length,
                    maxChunkBytes = _sessions.MaxChunkBytes,
                    expiresUtc = _sessions.ExpiresUtc(session)
                }));
                return;
            }

            var found = _sessions.Find(request.QueryString["id"], owner);
            if (found == null)
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "Upload session not found or expired");
                return;
            }

            switch (request.HttpMethod)
            {
                case "HEAD":
                case "GET":
                    context.Response.Headers["Upload-Offset"] = _sessions.GetOffset(found).ToString();
                    context.Response.Headers["Upload-Length"] = found.Length.ToString();
                    await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<object>.Ok(new
                    {
                        id = found.Id,
                        offset = _sessions.GetOffset(found),
                        length = found.Length,
                        completed = found.Completed
                    }));
                    return;

                case "DELETE":
                    using (var lease = await _sessions.AcquireAsync(found, TimeSpan.FromSeconds(10)))
                    {
                        if (lease == null)
                        {
                            await HttpHelpers.SendApiErrorAsync(context, 409, "The upload is busy");
                            return;
                        }
                        _sessions.Remove(lease);
                    }
                    await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Upload cancelled"));
                    return;

                case "PATCH":
                case "PUT":
                    if (!long.TryParse(request.Headers["Upload-Offset"] ?? request.QueryString["offset"], out var offset))
                    {
                        await HttpHelpers.SendApiErrorAsync(context, 400, "Upload-Offset is required");
                        return;
                    }
                    using (var lease = await _sessions.AcquireAsync(found, TimeSpan.FromSeconds(30)))
                    {
                        if (lease == null)
                        {
                            await HttpHelpers.SendApiErrorAsync(context, 409, "Another chunk of this upload is still being written");
                            return;
                        }
                        var result = await _sessions.AppendAsync(lease, offset, request.InputStream, request.ContentLength64, request.Headers["Upload-Chunk-Checksum"]);
                        context.Response.Headers["Upload-Offset"] = result.Offset.ToString();
                        switch (result.Status)
                        {
                            case AppendStatus.OffsetMismatch:
                                context.Response.StatusCode = 409;
                                break;
                            case AppendStatus.TooLarge:
                                context.Response.StatusCode = 413;
                                break;
                            case AppendStatus.ChecksumMismatch:
                                context.Response.StatusCode = 460;
                                break;
                            case AppendStatus.Interrupted:
                                context.Response.StatusCode = 499;
                                break;
                        }
                        if (result.JustCompleted && result.Completed != null)
                        {
                            _cacheService.InvalidatePath(found.Folder);
                            _fileHandlers.RecordExternalActivity("upload", result.Completed.Path,
                                result.Completed.Replaced ? "resumable upload (replaced)" : "resumable upload", owner);
                        }
                        var ok = result.Status is AppendStatus.Appended or AppendStatus.AlreadyCompleted;
                        await HttpHelpers.SendJsonAsync(context.Response, new
                        {
                            success = ok,
                            message = ok ? null : result.Status.ToString(),
                            data = new { offset = result.Offset, written = result.BytesWritten, completed = result.Completed }
                        });
                    }
                    return;

                default:
                    await HttpHelpers.SendApiErrorAsync(context, 405, "Method not allowed");
                    return;
            }
        }
    }
}
