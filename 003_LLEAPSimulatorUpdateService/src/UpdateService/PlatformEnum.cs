namespace UpdateService
{
    /// <summary>
    /// The Windows platform the service runs on (WindowsPlatformManager.GetPlatformStatic).
    /// </summary>
    public enum PlatformEnum
    {
        Legacy,
        Win10
    }
}
