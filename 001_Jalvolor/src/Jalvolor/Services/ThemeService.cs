/*
 * Switches the app between a dark and a light resource palette and saves the choice. Apply swaps
 * the merged palette dictionary, copies its Color entries into a lookup that GetColor reads, sets
 * the app theme, saves the choice and raises Changed.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
namespace Jalvolor.Services;
internal static class ThemeService
{
    private const string PreferenceKey = "AppTheme";
    public static bool IsDark { get; private set; } = true;
    public static event Action? Changed;
    private static ResourceDictionary? _activePalette;
    private static IReadOnlyDictionary<string, Color> _colors = new Dictionary<string, Color>();
    /// <summary>
    /// An unknown key returns Gray, and so does every key before the first Apply.
    /// </summary>
    internal static Color GetColor(string key) =>
        Volatile.Read(ref _colors).TryGetValue(key, out var color) ? color : Colors.Gray;
    public static void Initialize()
    {
        // Any stored value other than "light", including the empty string on first launch, selects
        // dark.
        Apply(AppPreferencesService.LoadData(PreferenceKey) != "light");
    }
    public static void Toggle()
    {
        Apply(!IsDark);
    }
    public static void Apply(bool dark)
    {
        var app = Application.Current;
        if (app is null)
        {
            // With no Application nothing changes, and IsDark keeps its old value.
            return;
        }
        IsDark = dark;
        var dict = app.Resources.MergedDictionaries;
        // The previous palette is removed so that only one palette is merged at a time.
        if (_activePalette != null)
            dict.Remove(_activePalette);
        _activePalette = dark ? new Resources.Styles.LtDarkPalette() : new Resources.Styles.LtLightPalette();
        // The lookup is fully built and then published in one write, so a GetColor call on another
        // thread sees either the old table or the new one.
        Volatile.Write(ref _colors, _activePalette
            .Where(entry => entry.Value is Color)
            .ToDictionary(entry => entry.Key, entry => (Color)entry.Value));
        dict.Add(_activePalette);
        app.UserAppTheme = dark ? AppTheme.Dark : AppTheme.Light;
        AppPreferencesService.SaveData(PreferenceKey, dark ? "dark" : "light");
        // Changed is raised only after the palette, the app theme and the saved preference are all
        // updated.
        Changed?.Invoke();
    }
}
