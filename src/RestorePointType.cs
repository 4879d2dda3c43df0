namespace WinRestorator
{
    /// <summary>
    /// Values are explicit and non-contiguous, so casting to int yields exactly these numbers.
    /// </summary>
    public enum RestorePointType : int
    {
        APPLICATION_INSTALL = 0,
        APPLICATION_UNINSTALL = 1,
        DEVICE_DRIVER_INSTALL = 10,
        MODIFY_SETTINGS = 12,
        CANCELLED_OPERATION = 13
    }
}
