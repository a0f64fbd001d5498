/*
 * Distinguishes the two passkey ceremonies: registering a passkey and authenticating with one.
 */
namespace FileServerLib.Services.Passkeys;

internal enum PasskeyCeremony
{
    Registration,
    Authentication,
}
