using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Jalvolor.App.Tests;

/// <summary>
/// Does what a platform head does for the app and no more: preferences, clipboard, the main
/// thread and the dispatcher, through the hooks MAUI's own platform code uses.
/// </summary>
internal static class TestPlatform
{
    public static readonly MemoryPreferences Preferences = new();
    public static readonly MemoryClipboard Clipboard = new();

    static TestPlatform()
    {
        // The client the app starts reaches only this machine: a closed loopback port.
        Environment.SetEnvironmentVariable("JALVOLOR_SOCKET_SERVER", "tcp://127.0.0.1:9");
        Environment.SetEnvironmentVariable("JALVOLOR_WEB_URL", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("JALVOLOR_TERMINAL_DIR", Directory.CreateTempSubdirectory("jalvolor-app-").FullName);
        Hook(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
        Hook(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", Clipboard);
        Hook(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => true), (Action<Action>)(action => action()));
        DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
    }

    /// <summary>Touching this runs the static constructor once, before any app type reads a platform service.</summary>
    public static void Ensure()
    {
    }

    private static void Hook(Type type, string method, params object[] arguments) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, arguments);

    internal sealed class MemoryPreferences : IPreferences
    {
        private readonly Dictionary<(string, string), object?> values = new();

        public bool ContainsKey(string key, string? sharedName = null) { lock (values) return values.ContainsKey((sharedName ?? "", key)); }
        public void Remove(string key, string? sharedName = null) { lock (values) values.Remove((sharedName ?? "", key)); }
        public void Clear(string? sharedName = null) { lock (values) foreach (var k in values.Keys.Where(k => k.Item1 == (sharedName ?? "")).ToList()) values.Remove(k); }
        public void Set<T>(string key, T value, string? sharedName = null) { lock (values) values[(sharedName ?? "", key)] = value; }
        public T Get<T>(string key, T defaultValue, string? sharedName = null) { lock (values) return values.TryGetValue((sharedName ?? "", key), out var v) && v is T t ? t : defaultValue; }
        public void ClearAll() { lock (values) values.Clear(); }
    }

    internal sealed class MemoryClipboard : IClipboard
    {
        public string? Text { get; set; }
        public bool HasText => !string.IsNullOrEmpty(Text);
        public event EventHandler<EventArgs>? ClipboardContentChanged;
        public Task<string?> GetTextAsync() => Task.FromResult(Text);
        public Task SetTextAsync(string? text)
        {
            Text = text;
            ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }

    private sealed class InlineDispatcherProvider : IDispatcherProvider
    {
        private readonly InlineDispatcher dispatcher = new();
        public IDispatcher? GetForCurrentThread() => dispatcher;
    }

    private sealed class InlineDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action action) { action(); return true; }
        public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => action()); return true; }
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
