namespace Jalvolor.Services;
/// <summary>
/// Stores values under the "Jalvolor" preference container; failures are swallowed and reads fall
/// back to an empty string.
/// </summary>
internal static class AppPreferencesService
{
    private const string SharedName = "Jalvolor";
    public static void SaveData(string key, string value)
    {
        try
        {
            Microsoft.Maui.Storage.Preferences.Set(key, value, SharedName);
        }
        catch
        {
        }
    }
    public static string LoadData(string key)
    {
        try
        {
            return Microsoft.Maui.Storage.Preferences.Get(key, string.Empty, SharedName);
        }
        catch
        {
            return string.Empty;
        }
    }
    /// <summary>
    /// Token storage uses the default Preferences so it can read values from the default container
    /// as well as the shared one.
    /// </summary>
    internal static AuthTokenPreferences AuthTokens { get; } = new AuthTokenPreferences(
        Microsoft.Maui.Storage.Preferences.Default);
}
