/*
 * Reads, writes and clears the auth token, which is valid only if it has exactly 33 characters
 * after trimming. Every write goes to the "Jalvolor" named container. TryGetToken checks the
 * default container first and then the named one, and passes any valid hit to SaveToken.
 */
using Microsoft.Maui.Storage;
namespace Jalvolor.Services;
internal sealed class AuthTokenPreferences
{
    internal const string SharedName = "Jalvolor";
    private const string TokenKey = "Authtoken";
    private IPreferences _preferences;
    public AuthTokenPreferences(IPreferences preferences)
    {
        _preferences = preferences;
    }
    public bool TryGetToken(out string token)
    {
        token = _preferences.Get(TokenKey, string.Empty).Trim();
        // A missing or wrong-length value in the default container falls through to the named
        // container.
        if (token.Length != 33)
        {
            token = _preferences.Get(TokenKey, string.Empty, SharedName).Trim();
        }
        if (token.Length != 33)
        {
            token = string.Empty;
            return false;
        }
        // Rewriting a found token moves a default-container copy into the named container, deletes
        // the default copy and sets Login to "Yes".
        SaveToken(token);
        return true;
    }
    public void SaveToken(string token)
    {
        token = token.Trim();
        if (token.Length != 33)
        {
            // Nothing is written when the length check fails.
            throw new ArgumentException("An auth token must contain 33 characters.", nameof(token));
        }
        _preferences.Set(TokenKey, token, SharedName);
        _preferences.Set("Login", "Yes", SharedName);
        _preferences.Remove(TokenKey);
    }
    public void Clear()
    {
        _preferences.Set("Login", "No", SharedName);
        // The token is removed from both containers, so TryGetToken then returns false.
        _preferences.Remove(TokenKey, SharedName);
        _preferences.Remove(TokenKey);
    }
}
