namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The service's state, kept in the registry across restarts (RegistryAccess).
    /// </summary>
    public enum ServiceStatusEnum
    {
        idle,
        stopped,
        reboot_into_update,
        reboot_into_protected,
        commit_and_reboot_into_protected
    }

    /// <summary>
    /// Whether the manikin runs on mains power, as its baseboard reports it.
    /// </summary>
    public enum PowerStatusEnum
    {
        Unknown,
        Connected,
        Disconnected
    }
}
