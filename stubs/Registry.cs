// Stand-in for the Windows registry (Microsoft.Win32), compiled in only off Windows.
// Values come from Registry.txt in the folder WINDOWS_STUB_DIR names (else windows-stub under the
// temp folder), one a line: <key path under HKEY_LOCAL_MACHINE>\<value name>=<data>.
// "dword:N" (decimal) reads as an int, as a REG_DWORD does; any other data as a string.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new RegistryKey("");
}

public sealed class RegistryKey : IDisposable
{
    private readonly string path;

    internal RegistryKey(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// Returns null when no value stands under the key.
    /// </summary>
    public RegistryKey OpenSubKey(string name)
    {
        string subKey = path.Length == 0 ? name : path + "\\" + name;
        return Values().Any(v => v.Key.Equals(subKey, StringComparison.OrdinalIgnoreCase)) ? new RegistryKey(subKey) : null;
    }

    public object GetValue(string name)
    {
        foreach (var (key, valueName, data) in Values())
        {
            if (key.Equals(path, StringComparison.OrdinalIgnoreCase) && valueName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return data.StartsWith("dword:") ? int.Parse(data.Substring(6), CultureInfo.InvariantCulture) : data;
            }
        }

        return null;
    }

    public void Dispose()
    {
    }

    private static IEnumerable<(string Key, string Name, string Data)> Values()
    {
        string folder = Environment.GetEnvironmentVariable("WINDOWS_STUB_DIR");
        string file = Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "windows-stub") : folder, "Registry.txt");
        if (!File.Exists(file))
        {
            yield break;
        }

        foreach (string line in File.ReadAllLines(file))
        {
            int equals = line.IndexOf('=');
            int slash = equals < 0 ? -1 : line.LastIndexOf('\\', equals);
            if (slash > 0)
            {
                yield return (line.Substring(0, slash), line.Substring(slash + 1, equals - slash - 1), line.Substring(equals + 1));
            }
        }
    }
}
