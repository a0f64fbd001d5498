using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using FileServerLib.Http;
using FileServerLib.Models;
using FileServerLib.Services;

namespace FileServerLib.Handlers
{
    /// <summary>Tags, ratings and notes on files, and searches by tag or rating.</summary>
    public class TagHandlers
    {
        private readonly TagService _tagService;
        private readonly FileSystemService _fileService;
        private readonly UserManager _userManager;

        public TagHandlers(TagService tagService, FileSystemService fileService, UserManager userManager)
        {
            _tagService = tagService;
            _fileService = fileService;
            _userManager = userManager;
        }

        private sealed class TagRequest
        {
            public string? Id { get; set; }
            public string? Name { get; set; }
            public string? Color { get; set; }
            public string? Description { get; set; }
            public string? Path { get; set; }
            public List<string>? TagIds { get; set; }
            public int? Rating { get; set; }
            public string? Notes { get; set; }
            public bool MatchAll { get; set; }
        }

        private static async Task<TagRequest> ReadAsync(HttpListenerContext context)
            => context.Request.HasEntityBody ? await HttpHelpers.ReadJsonAsync<TagRequest>(context.Request) ?? new TagRequest() : new TagRequest();

        /// <summary>The file the request names (?path= or body path), checked for the caller.</summary>
        private string RequirePath(HttpListenerContext context, TagRequest body, FilePermission permission)
        {
            var raw = context.Request.QueryString["path"] ?? body.Path;
            if (string.IsNullOrWhiteSpace(raw)) throw new RequestRejectedException(400, "path is required");
            var path = RequestAccess.Require(raw, permission);
            if (_fileService.GetFileInfo(path) == null) throw new RequestRejectedException(404, "File not found");
            return path;
        }

        private static List<string> TagIds(HttpListenerContext context, TagRequest body)
        {
            var ids = body.TagIds ?? new List<string>();
            var fromQuery = context.Request.QueryString["tagIds"] ?? context.Request.QueryString["tags"];
            if (!string.IsNullOrEmpty(fromQuery)) ids.AddRange(fromQuery.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            return ids.Distinct().ToList();
        }

        private static bool Visible(User? user, string path) => user == null || user.CanAccessPath(path);

        public async Task HandleGetAllTags(HttpListenerContext context, User? user)
        {
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<FileTag>>.Ok(_tagService.GetAllTags()));
        }

        public async Task HandleCreateTag(HttpListenerContext context, User? user)
        {
            var body = await ReadAsync(context);
            var name = (body.Name ?? context.Request.QueryString["name"])?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length > 64)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "A tag name of 1 to 64 characters is required");
                return;
            }
            var color = body.Color ?? context.Request.QueryString["color"] ?? "#3498DB";
            var tag = await _tagService.CreateOrUpdateTag(name, color, body.Description, user?.Username);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<FileTag>.Ok(tag, "Tag saved"));
        }

        public async Task HandleDeleteTag(HttpListenerContext context, User? user)
        {
            var body = await ReadAsync(context);
            var id = context.Request.QueryString["id"] ?? body.Id;
            if (string.IsNullOrEmpty(id) || !await _tagService.DeleteTag(id))
            {
                await HttpHelpers.SendApiErrorAsync(context, 404, "Tag not found");
                return;
            }
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse.Ok("Tag deleted"));
        }

        public async Task HandleGetMetadata(HttpListenerContext context, User? user)
        {
            var path = RequirePath(context, new TagRequest(), FilePermission.View);
            var meta = _tagService.GetFileMetadataWithTags(path) ?? new FileMetadataWithTags { Path = path };
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<FileMetadataWithTags>.Ok(meta));
        }

        public async Task HandleAddTags(HttpListenerContext context, User? user)
        {
            var body = await ReadAsync(context);
            var path = RequirePath(context, body, FilePermission.Upload);
            var ids = TagIds(context, body).Where(id => _tagService.GetTag(id) != null).ToList();
            if (ids.Count == 0)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Known tagIds are required");
                return;
            }
            var meta = await _tagService.AddTagsToFile(path, ids, user?.Username);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<FileMetadata>.Ok(meta, "added"));
        }

        public async Task HandleRemoveTags(HttpListenerContext context, User? user)
        {
            var body = await ReadAsync(context);
            var path = RequirePath(context, body, FilePermission.Upload);
            var meta = await _tagService.RemoveTagsFromFile(path, TagIds(context, body));
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<FileMetadata>.Ok(meta, "removed"));
        }

        public async Task HandleSetRating(HttpListenerContext context, User? user)
        {
            var body = await ReadAsync(context);
            var path = RequirePath(context, body, FilePermission.Upload);
            int? rating = body.Rating ?? (int.TryParse(context.Request.QueryString["rating"], out var r) ? r : null);
            if (rating is null or < 0 or > 5)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Rating must be between 0 and 5");
                return;
            }
            var meta = await _tagService.SetFileRating(path, rating.Value, user?.Username);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<FileMetadata>.Ok(meta, "updated"));
        }

        public async Task HandleSetNotes(HttpListenerContext context, User? user)
        {
            var body = await ReadAsync(context);
            var path = RequirePath(context, body, FilePermission.Upload);
            var notes = body.Notes ?? context.Request.QueryString["notes"];
            if (notes != null && notes.Length > 10000)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "Notes are limited to 10,000 characters");
                return;
            }
            var meta = await _tagService.SetFileNotes(path, notes, user?.Username);
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<FileMetadata>.Ok(meta, "updated"));
        }

        public async Task HandleSearchByTags(HttpListenerContext context, User? user)
        {
            var body = await ReadAsync(context);
            var ids = TagIds(context, body);
            if (ids.Count == 0)
            {
                await HttpHelpers.SendApiErrorAsync(context, 400, "tagIds are required");
                return;
            }
            var matchAll = body.MatchAll || context.Request.QueryString["matchAll"] is "1" or "true";
            var results = _tagService.SearchByTags(ids, matchAll).Where(r => Visible(user, r.Path)).ToList();
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<TagSearchResult>>.Ok(results));
        }

        public async Task HandleSearchByRating(HttpListenerContext context, User? user)
        {
            var body = await ReadAsync(context);
            int min = body.Rating ?? (int.TryParse(context.Request.QueryString["minRating"] ?? context.Request.QueryString["rating"], out var r) ? r : 1);
            var results = _tagService.SearchByRating(Math.Clamp(min, 0, 5)).Where(x => Visible(user, x.Path)).ToList();
            await HttpHelpers.SendJsonAsync(context.Response, ApiResponse<List<TagSearchResult>>.Ok(results));
        }
    }
}
