/*
 * Declares two exception types that carry only a message: one for a diff that is too large and one
 * for version content that is unavailable.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using FileServerLib.Models;

namespace FileServerLib.Services;

public sealed class DiffTooLargeException : Exception
{
    public DiffTooLargeException(string message) : base(message) { }
}

public sealed class VersionContentUnavailableException : Exception
{
    public VersionContentUnavailableException(string message) : base(message) { }
}
