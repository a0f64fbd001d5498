/*
 * Builds the JSON objects for the profile, config and domains responses. Profile copies account
 * fields, sets several flags to fixed values and leaves the organization and provider lists empty.
 * Its accountKeys entry is filled only when IsValidAccountKeyPair accepts the stored keys and is
 * null otherwise. Config derives the service URLs from the given base URL, and Domains returns
 * empty lists.
 */
using System.Text.Json.Nodes;
using FileServerLib.Bitwarden.Models;

namespace FileServerLib.Bitwarden;

/// <summary>
/// JSON bodies for the profile, config and domains responses.
/// </summary>
internal static class BwObjects
{
    public static JsonObject Profile(BwAccount account) => new()
    {
        ["id"] = account.Id,
        ["name"] = account.Name ?? account.Email,
        ["email"] = account.Email,
        ["emailVerified"] = true,
        ["premium"] = true,
        ["premiumFromOrganization"] = false,
        ["masterPasswordHint"] = account.MasterPasswordHint,
        ["culture"] = "en-US",
        ["twoFactorEnabled"] = account.TotpEnabled,
        ["key"] = account.Key,
        ["privateKey"] = account.PrivateKey,
        ["accountKeys"] = AccountKeys(account),
        ["securityStamp"] = account.SecurityStamp,
        ["forcePasswordReset"] = false,
        ["usesKeyConnector"] = false,
        ["avatarColor"] = null,
        ["creationDate"] = account.CreationDate,
        ["organizations"] = new JsonArray(),
        ["providers"] = new JsonArray(),
        ["providerOrganizations"] = new JsonArray(),
        ["object"] = "profile",
    };

    /// <summary>
    /// Null when the stored keys fail IsValidAccountKeyPair.
    /// </summary>
    private static JsonObject? AccountKeys(BwAccount account) =>
        IsValidAccountKeyPair(account.PublicKey, account.PrivateKey)
            ? new JsonObject
            {
                ["publicKeyEncryptionKeyPair"] = new JsonObject
                {
                    ["publicKey"] = account.PublicKey,
                    ["wrappedPrivateKey"] = account.PrivateKey,
                },
            }
            : null;

    /// <summary>
    /// Needs both values non-blank, a private key that starts with a digit 0-7 followed by '.', and
    /// a public key that decodes as base64; the decoded bytes are discarded.
    /// </summary>
    internal static bool IsValidAccountKeyPair(string? publicKey, string? privateKey)
    {
        if (string.IsNullOrWhiteSpace(publicKey) || string.IsNullOrWhiteSpace(privateKey))
        {
            return false;
        }

        if (!System.Text.RegularExpressions.Regex.IsMatch(privateKey, "^[0-7]\\."))
        {
            return false;
        }

        try
        {
            _ = Convert.FromBase64String(publicKey);
        }
        catch (FormatException)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each URL is baseUrl with a fixed path appended, so a baseUrl of X gives X/api for the api
    /// entry.
    /// </summary>
    public static JsonObject Config(string baseUrl) => new()
    {
        ["version"] = "2024.6.0",
        ["gitHash"] = "fileserverlib",
        ["server"] = new JsonObject { ["name"] = "FileServerLib", ["url"] = "https://github.com/" },
        ["environment"] = new JsonObject
        {
            ["cloudRegion"] = null,
            ["vault"] = baseUrl + "/vault",
            ["api"] = baseUrl + "/api",
            ["identity"] = baseUrl + "/identity",
            ["notifications"] = baseUrl + "/notifications",
            ["sso"] = "",
        },
        ["featureStates"] = new JsonObject(),
        ["object"] = "config",
    };

    /// <summary>
    /// Both domain lists are always empty.
    /// </summary>
    public static JsonObject Domains() => new()
    {
        ["equivalentDomains"] = new JsonArray(),
        ["globalEquivalentDomains"] = new JsonArray(),
        ["object"] = "domains",
    };
}
