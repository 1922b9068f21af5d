namespace BMS.Desktop.Core.Debug;

/// <summary>
/// Debug switches for the UUID and provisioning checks. Both stay false and cannot be turned on:
/// the checks always run, and an assignment is ignored.
/// </summary>
public static class AppDebugFlags
{
    public static bool SkipUuidCheck { get => false; set { } }
    public static bool SkipProvisioningCheck { get => false; set { } }
}
