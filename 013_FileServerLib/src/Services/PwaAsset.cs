/*
 * Record that bundles an asset's body bytes with its content type, ETag and Cache-Control values.
 */
using System.Security.Cryptography;

namespace FileServerLib.Services;

public sealed record PwaAsset(byte[] Body, string ContentType, string ETag, string CacheControl);
