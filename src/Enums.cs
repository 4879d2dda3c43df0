/// <summary>
/// Represents the available Windows restore point types.
/// </summary>
/// <remarks>
/// <para>
/// For a list of restore types, see http://msdn.microsoft.com/en-us/library/windows/desktop/aa378870.aspx.
/// </para>
/// </remarks>
public enum RestorePointType
{
    /// <summary>
    /// The application has been installed.
    /// </summary>
    ApplicationInstall = 0,

    /// <summary>
    /// The application has been uninstalled.
    /// </summary>
    ApplicationUninstall = 1,

    /// <summary>
    /// The application is about to modify the system's settings.
    /// </summary>
    ModifySettings = 2,

    /// <summary>
    /// The numeric values are passed directly as the restore point type argument to
    /// CreateRestorePoint, so they must keep these exact numbers.
    /// </summary>
    CancelledOperation = 3,

    /// <summary>
    /// The user has begun to perform the Recover to Factory Settings operation.
    /// </summary>
    BackupRecovery = 4,

    DeviceDriverInstall = 5,

    FirstRun = 6,

    WindowsShutdown = 7,

    CriticalUpdate = 8,

    Restore = 9,

    Checkpoint = 10,
    
    WindowsBoot = 11,

    ManualCheckpoint = 12,

    Update = 13,

    /// <summary>
    /// Program parses the command-line type by these member names or their numbers, so renaming a
    /// member changes the accepted input.
    /// </summary>
    OSUpdate = 14,
}

namespace WinRestorator
{
    /// <summary>
    /// Denotes that a restore point is being created just before the application 
    /// (typically an installer) has been made any changes to the system.
    /// </summary>
    /// <remarks>
    /// For a complete list of restore events, see http://msdn.microsoft.com/en-us/library/windows/desktop/aa378870.aspx.
    /// </remarks>
    public enum RestorePointEventType
    {
        /// <summary>
        /// Passed as the event type argument to CreateRestorePoint; this value opens a system
        /// change.
        /// </summary>
        BeginSystemChange = 100
    }
}
