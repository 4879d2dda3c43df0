using Microsoft.Win32;
using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace WinRestorator;

/// <summary>
/// Represents Status Codes returned from RestorePointHelper class.
/// </summary>
public enum StatusCode
{
    /// <summary>
    /// Success status code
    /// </summary>
    OK = 0,

    /// <summary>
    /// General error status code.
    /// </summary>
    Error = 1,

    /// <summary>
    /// Restore point not created status code.
    /// </summary>
    RestorePointNotCreated = 2,

    /// <summary>
    /// Only one restore point per day.
    /// </summary>
    TimeConstraintRestriction = 3,

    /// <summary>
    /// Restore point not enabled.
    /// </summary>
    RestorePointNotEnabled = 4,
    /// <summary>
    /// Set by Program when command-line arguments are missing or malformed, never by
    /// RestorePointHelper.
    /// </summary>
    ArgumentsInvalid = 5
}

/// <summary>
/// Represents the <c>RestorePointHelper</c> class responsible for interacting with Windows System Restore process.
/// </summary>
/// <remarks>
/// <para>
/// Windows System Restore allows programs to be uninstalled and Windows settings restored back in time.
/// </para>
/// <para>
/// Using the <c>RestorePointHelper</c> class, a program or installer can
/// set a restore point.
/// </para>
/// </remarks>
public class RestorePointHelper
{
    /// <summary>
    /// Represents the Success status code returned from the invoke statement.
    /// </summary>
    public const int STATUS_CODE_SUCCESS = 0;

    /// <summary>
    /// Represents the service disabled error code.
    /// </summary>
    public const int ERROR_CODE_SERVICE_DISABLED = 1058;

    /// <summary>
    /// Represents the <c>CreateRestorePoint</c> method name.
    /// </summary>
    private const string METHOD_NAME_CREATERESTOREPOINT = "CreateRestorePoint";

    /// <summary>
    /// Represents the maximum number of times to check for creation of the restore point.
    /// Sleeps for a second before checking again, so this will check for 10 seconds total.
    /// </summary>
    private const int MAX_WAIT_SECONDS = 10;

    #region Methods

    /// <summary>
    /// Calls the API to create a restore point.
    /// </summary>
    /// <param name="restorePointName">Name of the restore point to create.</param>
    /// <param name="restorePointType">Type of restore point to create.</param>
    public StatusCode CreateSystemRestorePoint(string restorePointName, RestorePointType restorePointType)
    {
        // Whitespace-only names are rejected too, though the exception type says null.
        if (string.IsNullOrWhiteSpace(restorePointName))
        {
            throw new ArgumentNullException("restorePointName");
        }

        StatusCode statusCode = StatusCode.OK;

        // Captured before the WMI call so both the interval check and the creation check measure
        // from the same moment.
        DateTime startTime = DateTime.Now;

        // Check if the user can create restore point.
        if (!CanCreateNewRestorePoint(startTime))
        {
            statusCode = StatusCode.TimeConstraintRestriction;
            return statusCode;
        }

        try
        {
            // BEGIN_SYSTEM_CHANGE = 100
            ManagementClass managementClass = null;

            try
            {
                // WMI namespace that holds the SystemRestore class.
                ManagementScope managementScope = new ManagementScope(@"\\.\root\default");
                managementScope.Connect();

                // Query the System Restore method.
                managementClass = new ManagementClass("SystemRestore");
                managementClass.Scope = managementScope;
                // The returned parameter object is not used; InvokeMethod below takes the
                // arguments positionally.
                managementClass.GetMethodParameters(METHOD_NAME_CREATERESTOREPOINT);

                // Executes the method and set the new restore point.
                // Parameter 1 = Restore Point Name
                // Parameter 2 = Restore Point Type
                // Parameter 3 = Event Type
                object[] methodParams = new object[] {
                    restorePointName,
                    (int)restorePointType,
                    (int)RestorePointEventType.BeginSystemChange
                };

                // Return value of CreateRestorePoint; 0 means the request was accepted, not that
                // the restore point is visible yet.
                var returnValue = Convert.ToInt32(
                    managementClass.InvokeMethod(METHOD_NAME_CREATERESTOREPOINT, methodParams),
                    CultureInfo.CurrentCulture);
                // 1058 means the restore service is disabled, reported separately so callers can
                // tell it apart from a generic error.
                if (returnValue == ERROR_CODE_SERVICE_DISABLED)
                {
                    statusCode = StatusCode.RestorePointNotEnabled;
                }
                else if (returnValue == STATUS_CODE_SUCCESS)
                {
                    //this will allow up to 10 seconds for the restore point to be created, if not fail. 
                    int counter = 0;
                    bool restorePointCreated = false;
                    // Checks once straight away, then up to MAX_WAIT_SECONDS times one second
                    // apart, so the longest wait is about 10 seconds.
                    do
                    {
                        if (IsRestorePointCreated(restorePointName, startTime))
                        {
                            restorePointCreated = true;
                            break;
                        }
                        Thread.Sleep(1000);
                        counter += 1;
                    } while (counter < MAX_WAIT_SECONDS);

                    if (restorePointCreated)
                    {
                        statusCode = StatusCode.OK;
                    }
                    else
                    {
                        // The call was accepted but no matching restore point appeared within the
                        // wait.
                        statusCode = StatusCode.Error;
                    }
                }
                else
                {
                    statusCode = StatusCode.RestorePointNotCreated;
                }
            }
            catch (Exception)
            {
                statusCode = StatusCode.Error;
            }
            finally
            {
                managementClass?.Dispose();
            }
        }
        catch (Exception)
        {
            statusCode = StatusCode.Error;
        }

        return statusCode;
    }

    /// <summary>
    /// Checks if the restore point is created or not. 
    /// </summary>
    /// <param name="description">Restore point description.</param>
    /// <param name="starttime">Start time.</param>
    /// <returns></returns>
    private bool IsRestorePointCreated(string description,
        DateTime starttime)
    {
        bool isRestorePointCreated = false;

        ManagementScope managementScope = new ManagementScope(@"\\.\root\default");
        managementScope.Connect();

        // Get restore point object.
        ObjectQuery query = new ObjectQuery();
        StringBuilder selectQuery = new StringBuilder("select * from ");
        selectQuery.Append("SystemRestore");
        selectQuery.Append(" where  description = '");
        // Backslashes are escaped before quotes so the added escape characters are not escaped
        // again.
        selectQuery.Append(description.Replace("\\", "\\\\").Replace("'", "\\'"));
        selectQuery.Append("'");
        query.QueryString = selectQuery.ToString();

        try
        {
            using (ManagementObjectSearcher searcher =
                new ManagementObjectSearcher(managementScope, query))
            {
                // Get() is called twice, so WMI runs the query twice.
                if (searcher.Get().Count > 0)
                {
                    foreach (ManagementObject managementObject in searcher.Get())
                    {
                        using (managementObject)
                        {
                            // The one-second allowance covers CreationTime being rounded below
                            // startTime; for example, a point stamped 12:00:04 still matches a
                            // start of 12:00:04.6. Any older point with the same description also
                            // matches this check.
                            if (ManagementDateTimeConverter.ToDateTime(managementObject.Properties["CreationTime"].Value.ToString()).AddSeconds(1) >= starttime)
                            {
                                isRestorePointCreated = true;
                            }
                        }
                    }
                }
            }
        }
        catch (ManagementException)
        {
            // When a query fails the point is treated as created, which stops the polling loop
            // with success.
            isRestorePointCreated = true;
        }
        catch (COMException)
        {
            isRestorePointCreated = true;
        }

        return isRestorePointCreated;
    }

    /// <summary>
    /// Checks if at least 24 hours passed since last restore point was created. 
    /// On Windows 8 RestorePointCreationFrequency is not constant at 1440 (24h) always.
    /// </summary>
    /// <param name="startTime">Restore point creation date and time</param>
    /// <returns></returns>
    private bool CanCreateNewRestorePoint(DateTime startTime)
    {
        Version osVersion = Environment.OSVersion.Version;
        // Default interval of 1440 minutes (24 hours); on Windows 8 and later a DWORD registry
        // value overrides it.
        int lastRestorePointPeriod = 1440;
        bool canCreate = true;

        // Version 6.2 is Windows 8. Older systems skip the check and always allow creation.
        if (osVersion.Major > 6 || (osVersion.Major == 6 && osVersion.Minor >= 2))  // Windows 8 or newer
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\SystemRestore"))
            {
                if (key != null)
                {
                    object value = key.GetValue("SystemRestorePointCreationFrequency");
                    // Only a REG_DWORD boxes as int; other value kinds keep the default.
                    if (value is int)
                    {
                        lastRestorePointPeriod = (int)value;
                    }
                }
            }

            ObjectQuery selectQry = new ObjectQuery
            {
                QueryString = "select * from " + "SystemRestore"
            };

            ManagementScope managementScope = new ManagementScope(@"\\.\root\default");
            managementScope.Connect();

            try
            {
                // With no existing restore points the gap from MinValue is huge, so creation is
                // allowed.
                DateTime lastRestorePoint = DateTime.MinValue;

                using (ManagementObjectSearcher managementObjSearcher =
                    new ManagementObjectSearcher(managementScope, selectQry))
                {
                    foreach (ManagementObject managementObject in managementObjSearcher.Get())
                    {
                        using (managementObject)
                        {
                            DateTime time = ManagementDateTimeConverter.ToDateTime(managementObject.Properties["CreationTime"].Value.ToString());
                            if (time > lastRestorePoint)
                            {
                                lastRestorePoint = time;
                            }
                        }
                    }
                }

                // Example: the last point at 09:00 with a start at 10:30 gives 90 minutes, which
                // is below 1440, so creation is refused.
                canCreate = startTime.Subtract(lastRestorePoint).TotalMinutes >= lastRestorePointPeriod;
            }
            catch (ManagementException)
            {
                // Query failures allow creation instead of blocking it.
                canCreate = true;
            }
            catch (COMException)
            {
                canCreate = true;
            }
        }

        return canCreate;
    }

    #endregion
}
