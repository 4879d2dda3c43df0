using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WinRestorator.Tests;

/// <summary>
/// Runs the built program as an installer does, against the stand-ins' state in a fresh folder.
/// </summary>
public class ProgramTests : IDisposable
{
    private const string Type = "--restorePointType=APPLICATION_INSTALL";

    /// <summary>
    /// A GUID in the name keeps each test instance's state apart; nothing creates the folder until
    /// a registry value or point is written.
    /// </summary>
    private readonly string stubDir = Path.Combine(Path.GetTempPath(), "winrestorator-tests-" + Guid.NewGuid().ToString("N"));

    private string[] Points
    {
        get
        {
            string file = Path.Combine(stubDir, "SystemRestore.txt");
            // An absent file means no point was ever recorded, so this yields an empty array
            // rather than throwing.
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }
    }

    private void SetRegistryValue(string valueName, string data)
    {
        Directory.CreateDirectory(stubDir);
        File.AppendAllText(Path.Combine(stubDir, "Registry.txt"), @"Software\Microsoft\Windows NT\CurrentVersion\SystemRestore\" + valueName + "=" + data + "\n");
    }

    private int Run(params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { Environment = { ["WINDOWS_STUB_DIR"] = stubDir } };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WinRestorator.dll"));
        foreach (string arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        using Process process = Process.Start(startInfo);
        // The exit code can only be read once the process has ended.
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (Directory.Exists(stubDir))
        {
            Directory.Delete(stubDir, true);
        }
    }

    [Fact]
    public void CreatesRestorePoint()
    {
        Assert.Equal(0, Run(Type, "--restorePointName=Before install"));
        // The creation time is skipped because it varies; the remaining columns are restore point
        // type, event type and description.
        Assert.Equal(new[] { "0", "100", "Before install" }, Assert.Single(Points).Split('\t')[1..]);
    }

    [Fact]
    public void SkipsCreationInsideMinimumInterval()
    {
        Run(Type, "--restorePointName=First");
        Assert.Equal(0, Run(Type, "--restorePointName=Second"));
        Assert.Single(Points);

        // A frequency of zero lets the same second name be recorded right away.
        SetRegistryValue("SystemRestorePointCreationFrequency", "dword:0");
        Assert.Equal(0, Run(Type, "--restorePointName=Second"));
        Assert.Equal(2, Points.Length);
    }

    [Fact]
    public void DisabledSystemRestoreExitsWithRestorePointNotEnabled()
    {
        SetRegistryValue("DisableSR", "dword:1");
        Assert.Equal(4, Run(Type, "--restorePointName=Before install"));
        Assert.Empty(Points);
    }

    [Fact]
    public void MalformedArgumentsExitWithArgumentsInvalid()
    {
        Assert.Equal(5, Run(Type));
        Assert.Equal(5, Run(Type, "--restorePointName="));
    }

    [Fact]
    public void BlankNameThrows()
    {
        Assert.Throws<ArgumentNullException>(() => new RestorePointHelper().CreateSystemRestorePoint(" ", RestorePointType.APPLICATION_INSTALL));
    }

    [Fact]
    public void NameWithQuoteAndBackslashIsConfirmed()
    {
        Assert.Equal(0, Run(Type, @"--restorePointName=It's C:\Setup"));
        Assert.EndsWith("\tIt's C:\\Setup", Assert.Single(Points));
    }

    [Fact]
    public void NameKeepsInnerDoubleDash()
    {
        Assert.Equal(0, Run(Type, "--restorePointName=Pre--install"));
        Assert.EndsWith("\tPre--install", Assert.Single(Points));
    }

    [Fact]
    public void UnknownTypeExitsWithArgumentsInvalid()
    {
        Assert.Equal(5, Run("--restorePointType=NOT_A_TYPE", "--restorePointName=Before install"));
    }

    [Fact]
    public void UnrecordedPointExitsWithRestorePointNotCreated()
    {
        // The stand-in cannot record a point when its folder is a regular file.
        File.WriteAllText(stubDir, "");
        try
        {
            Assert.Equal(2, Run(Type, "--restorePointName=Before install"));
        }
        finally
        {
            // Dispose deletes only directories, so the file is removed here.
            File.Delete(stubDir);
        }
    }
}
