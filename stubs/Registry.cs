// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), compiled into the
// app in place of the framework's types only when the build is not on Windows (see
// src/Artisync.csproj). Only the members the app calls; keys and values are kept in memory for
// the life of the process and never reach a real registry.
namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey CurrentUser = new();
    public static readonly RegistryKey LocalMachine = new();
}

internal sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    // writable is accepted for the callers' sake: the keys kept here are always writable.
    public RegistryKey? OpenSubKey(string name, bool writable = false) => Walk(name, create: false);

    public RegistryKey CreateSubKey(string name) => Walk(name, create: true)!;

    public object? GetValue(string name) => _values.GetValueOrDefault(name);

    public void SetValue(string name, object value) => _values[name] = value;

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (!_values.Remove(name) && throwOnMissingValue)
            throw new ArgumentException($"No value named {name}.", nameof(name));
    }

    public void Dispose() { }

    /// <summary>
    /// Follows a backslash-separated path from this key. A missing key gives null, or is created
    /// when create is true.
    /// </summary>
    private RegistryKey? Walk(string path, bool create)
    {
        var key = this;
        foreach (var part in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!key._subKeys.TryGetValue(part, out var next))
            {
                if (!create) return null;
                key._subKeys[part] = next = new RegistryKey();
            }
            key = next;
        }
        return key;
    }
}
