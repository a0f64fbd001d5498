// Stand-in for the tunnel service's server side handing tunnel configurations to the edge it hosts,
// through the calls that server makes: each *.json file in the folder is applied when it appears or
// changes (a DomainConfigModel object through YarpService.AddDomainConfigurationAsync, an array
// through AddDomainConfigurationByDicAsync), and a removed file is taken back with
// RemoveDomainConfigurationAsync(Id, first domain) for each configuration it held; so is each
// configuration Id that a rewritten file no longer holds (a kept Id's dropped hosts the edge clears).
// The calls wait inside the edge until its router and proxy run, so files may be there before it starts.
using System.Threading.Channels;
using Newtonsoft.Json.Linq;
using SNIAndYarp.Services;

namespace EdgeHost;

public sealed class ConfigFolder : IDisposable
{
    private readonly FileSystemWatcher _watcher;
    private readonly Channel<(string Path, bool Removed)> _changes = Channel.CreateUnbounded<(string, bool)>();
    private readonly Dictionary<string, List<(string Id, string Domain)>> _applied = new();

    public ConfigFolder(string path)
    {
        Directory.CreateDirectory(path);
        _watcher = new FileSystemWatcher(path, "*.json");
        _watcher.Created += (_, e) => _changes.Writer.TryWrite((e.FullPath, false));
        _watcher.Changed += (_, e) => _changes.Writer.TryWrite((e.FullPath, false));
        _watcher.Deleted += (_, e) => _changes.Writer.TryWrite((e.FullPath, true));
        _watcher.Renamed += (_, e) =>
        {
            _changes.Writer.TryWrite((e.OldFullPath, true));
            if (e.FullPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                _changes.Writer.TryWrite((e.FullPath, false));
        };
        _watcher.EnableRaisingEvents = true;
        foreach (var file in Directory.GetFiles(path, "*.json"))
            _changes.Writer.TryWrite((file, false));
        // One reader, so the calls reach the edge in the order the files changed.
        _ = Task.Run(async () =>
        {
            await foreach (var (file, removed) in _changes.Reader.ReadAllAsync())
            {
                try
                {
                    if (removed) await RemoveAsync(file);
                    else await ApplyAsync(file);
                }
                catch (Exception ex)
                {
                    // A file still being written fails to read or parse; its next change applies it.
                    Console.WriteLine($"config {Path.GetFileName(file)}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        });
    }

    private async Task ApplyAsync(string file)
    {
        if (!File.Exists(file)) return;
        var json = await File.ReadAllTextAsync(file);
        var token = JToken.Parse(json);
        var models = token is JArray array ? array.Children<JObject>().ToList() : [(JObject)token];
        if (token is JArray) await YarpService.AddDomainConfigurationByDicAsync(json);
        else await YarpService.AddDomainConfigurationAsync(json);
        var held = models.Select(m => ((string?)m["Id"] ?? "", (string?)m["Domains"]?.FirstOrDefault() ?? "")).ToList();
        // Removing by Id takes back the whole tunnel, so a pair whose Id is still held stays; an Id-less one goes by its domain.
        foreach (var (id, domain) in _applied.GetValueOrDefault(file, []).Except(held))
            if (id == "" || !held.Any(h => h.Item1 == id))
                await YarpService.RemoveDomainConfigurationAsync(id, domain);
        _applied[file] = held;
        Console.WriteLine($"config {Path.GetFileName(file)}: applied {models.Count}");
    }

    private async Task RemoveAsync(string file)
    {
        if (!_applied.Remove(file, out var configs)) return;
        foreach (var (id, domain) in configs)
            await YarpService.RemoveDomainConfigurationAsync(id, domain);
        Console.WriteLine($"config {Path.GetFileName(file)}: removed {configs.Count}");
    }

    public void Dispose()
    {
        _watcher.Dispose();
        _changes.Writer.TryComplete();
    }
}
