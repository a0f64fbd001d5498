using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WelleLia.Helpers;

/// <summary>
/// Makes an assembly's native imports of one library load from an exact path, so the loader never
/// searches for it elsewhere.
/// </summary>
public static class NativeImportResolver
{
    static readonly ConcurrentDictionary<Assembly, ConcurrentDictionary<string, string>> paths = new();

    public static void LoadLibrary(Assembly assembly, string libraryName, string path)
    {
        var libraries = paths.GetOrAdd(assembly, _ => new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        var first = libraries.IsEmpty;
        libraries[libraryName] = path;
        NativeLibrary.Load(path);
        // An assembly takes one resolver only, so it is set once and reads the table.
        if (first)
        {
            NativeLibrary.SetDllImportResolver(assembly, (name, _, _) =>
                libraries.TryGetValue(name, out var file) || libraries.TryGetValue(name + ".dll", out file)
                    ? NativeLibrary.Load(file)
                    : IntPtr.Zero);
        }
    }
}
