/*
 * Delivery result: success, or a failure marked retryable or not, with a message.
 */
namespace FileServerLib.Services;

public sealed record SendOutcome(bool Ok, bool Retryable, string Message)
{
    public static SendOutcome Delivered { get; } = new(true, false, "Delivered");

    public static SendOutcome Fail(string message, bool retryable) => new(false, retryable, message);
}
