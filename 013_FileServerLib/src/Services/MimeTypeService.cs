using System;
using System.Collections.Generic;
using System.IO;

namespace FileServerLib.Services;

/// <summary>Content types and list icons by file extension.</summary>
public static class MimeTypeService
{
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = "text/plain", [".log"] = "text/plain", [".md"] = "text/markdown", [".csv"] = "text/csv",
        [".htm"] = "text/html", [".html"] = "text/html", [".css"] = "text/css", [".js"] = "text/javascript",
        [".mjs"] = "text/javascript", [".json"] = "application/json", [".xml"] = "application/xml",
        [".yaml"] = "application/yaml", [".yml"] = "application/yaml",
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif",
        [".bmp"] = "image/bmp", [".webp"] = "image/webp", [".svg"] = "image/svg+xml", [".ico"] = "image/x-icon",
        [".tif"] = "image/tiff", [".tiff"] = "image/tiff", [".heic"] = "image/heic", [".heif"] = "image/heif",
        [".avif"] = "image/avif", [".dng"] = "image/x-adobe-dng",
        [".mp4"] = "video/mp4", [".m4v"] = "video/mp4", [".mov"] = "video/quicktime", [".webm"] = "video/webm",
        [".mkv"] = "video/x-matroska", [".avi"] = "video/x-msvideo", [".3gp"] = "video/3gpp", [".wmv"] = "video/x-ms-wmv",
        [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".ogg"] = "audio/ogg", [".oga"] = "audio/ogg",
        [".flac"] = "audio/flac", [".m4a"] = "audio/mp4", [".aac"] = "audio/aac", [".opus"] = "audio/opus",
        [".pdf"] = "application/pdf", [".zip"] = "application/zip", [".gz"] = "application/gzip",
        [".tar"] = "application/x-tar", [".7z"] = "application/x-7z-compressed", [".rar"] = "application/vnd.rar",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".ppt"] = "application/vnd.ms-powerpoint",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".woff"] = "font/woff", [".woff2"] = "font/woff2", [".ttf"] = "font/ttf", [".wasm"] = "application/wasm",
    };

    /// <summary>Content type for an extension (".jpg") or a file name or path; octet-stream when unknown.</summary>
    public static string GetMimeType(string extensionOrPath)
    {
        if (string.IsNullOrEmpty(extensionOrPath)) return "application/octet-stream";
        var ext = extensionOrPath.StartsWith('.') && extensionOrPath.IndexOfAny(new[] { '/', '\\' }) < 0
            ? extensionOrPath
            : Path.GetExtension(extensionOrPath);
        return MimeTypes.TryGetValue(ext, out var type) ? type : "application/octet-stream";
    }

    /// <summary>Icon name the web UI shows for an entry.</summary>
    public static string GetIcon(string extension, bool isDirectory)
    {
        if (isDirectory) return "folder";
        var type = GetMimeType(extension);
        if (type.StartsWith("image/")) return "image";
        if (type.StartsWith("video/")) return "video";
        if (type.StartsWith("audio/")) return "audio";
        if (type == "application/pdf") return "pdf";
        if (type.StartsWith("text/") || type is "application/json" or "application/xml" or "application/yaml") return "text";
        if (type is "application/zip" or "application/gzip" or "application/x-tar" or "application/x-7z-compressed" or "application/vnd.rar") return "archive";
        if (type.Contains("officedocument") || type.StartsWith("application/vnd.ms") || type == "application/msword") return "document";
        return "file";
    }
}
