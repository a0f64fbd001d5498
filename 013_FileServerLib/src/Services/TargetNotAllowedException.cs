/*
 * IOException subtype carrying a message and an optional inner exception.
 */
namespace FileServerLib.Services;

public sealed class TargetNotAllowedException : IOException
{
    public TargetNotAllowedException(string message, Exception? inner = null) : base(message, inner) { }
}
