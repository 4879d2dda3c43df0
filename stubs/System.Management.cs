// Stand-in for WMI (System.Management) and its SystemRestore class in root\default on this
// machine, compiled in only off Windows. Restore points are kept in SystemRestore.txt in the
// folder WINDOWS_STUB_DIR names (else windows-stub under the temp folder), one a line:
// CreationTime TAB RestorePointType TAB EventType TAB Description, CreationTime a WMI datetime.
// CreateRestorePoint returns 1058 when the stand-in registry holds DisableSR=dword:1 under
// Software\Microsoft\Windows NT\CurrentVersion\SystemRestore, and 1359 (ERROR_INTERNAL_ERROR)
// when it cannot record the point.
using Microsoft.Win32;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message)
    {
    }
}

public class ManagementScope
{
    private readonly string path;

    public ManagementScope(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// Only the namespace root\default on this machine can be reached.
    /// </summary>
    public void Connect()
    {
        if (!Regex.IsMatch(path, @"^(\\\\(\.|localhost)\\)?root\\default$", RegexOptions.IgnoreCase))
        {
            throw new ManagementException("Cannot connect to " + path);
        }
    }
}

public class ObjectQuery
{
    public string QueryString { get; set; }
}

public class PropertyData
{
    public object Value { get; set; }
}

public class ManagementObject : IDisposable
{
    private static readonly string[] Columns = { "CreationTime", "RestorePointType", "EventType", "Description" };

    internal ManagementObject(string line)
    {
        string[] values = line.Split('\t', Columns.Length);
        for (int i = 0; i < values.Length; i++)
        {
            Properties[Columns[i]] = new PropertyData { Value = values[i] };
        }
    }

    public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

    public void Dispose()
    {
    }

    internal static string StoreFile
    {
        get
        {
            string folder = Environment.GetEnvironmentVariable("WINDOWS_STUB_DIR");
            return Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "windows-stub") : folder, "SystemRestore.txt");
        }
    }
}

public class ManagementClass : IDisposable
{
    private readonly string className;

    public ManagementClass(string className)
    {
        this.className = className;
    }

    public ManagementScope Scope { get; set; }

    public void GetMethodParameters(string methodName)
    {
        if (!className.Equals("SystemRestore", StringComparison.OrdinalIgnoreCase) || !methodName.Equals("CreateRestorePoint", StringComparison.OrdinalIgnoreCase))
        {
            throw new ManagementException("Method not found: " + className + "." + methodName);
        }
    }

    /// <summary>
    /// CreateRestorePoint takes the description, the restore point type and the event type.
    /// </summary>
    public object InvokeMethod(string methodName, object[] args)
    {
        GetMethodParameters(methodName);
        if (Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\SystemRestore")?.GetValue("DisableSR") is 1)
        {
            return 1058;
        }

        DateTimeOffset now = DateTimeOffset.Now;
        string creationTime = now.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture)
            + (now.Offset < TimeSpan.Zero ? "-" : "+") + Math.Abs(now.Offset.TotalMinutes).ToString("000", CultureInfo.InvariantCulture);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ManagementObject.StoreFile));
            File.AppendAllText(ManagementObject.StoreFile, string.Join("\t", creationTime, args[1], args[2], args[0]) + "\n");
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // ERROR_INTERNAL_ERROR: the point could not be recorded.
            return 1359;
        }

        return 0;
    }

    public void Dispose()
    {
    }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly ObjectQuery query;

    public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
    {
        this.query = query;
    }

    /// <summary>
    /// Runs "select * from SystemRestore", optionally with "where description = '...'", in which
    /// \\ and \' stand for \ and '.
    /// </summary>
    public List<ManagementObject> Get()
    {
        Match match = Regex.Match(query.QueryString, @"^\s*select\s+\*\s+from\s+SystemRestore(\s+where\s+description\s*=\s*'((?:[^\\']|\\[\\'])*)')?\s*$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            throw new ManagementException("Invalid query: " + query.QueryString);
        }

        string description = Regex.Replace(match.Groups[2].Value, @"\\([\\'])", "$1");
        return (File.Exists(ManagementObject.StoreFile) ? File.ReadAllLines(ManagementObject.StoreFile) : new string[0])
            .Select(line => new ManagementObject(line))
            .Where(o => !match.Groups[1].Success || description.Equals(o.Properties["Description"].Value as string, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public void Dispose()
    {
    }
}

public static class ManagementDateTimeConverter
{
    /// <summary>
    /// Reads a WMI datetime, yyyyMMddHHmmss.ffffff and the UTC offset in minutes, into local time.
    /// </summary>
    public static DateTime ToDateTime(string dmtfDate)
    {
        DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        return new DateTimeOffset(time, TimeSpan.FromMinutes(int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture))).LocalDateTime;
    }
}
