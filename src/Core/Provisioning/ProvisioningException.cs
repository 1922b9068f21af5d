namespace BMS.Desktop.Core.Provisioning;

/// <summary>
/// A provisioning server call that failed; the message is shown to the user.
/// </summary>
public class ProvisioningException : Exception
{
    public ProvisioningException(string message) : base(message) { }

    public ProvisioningException(string message, Exception innerException) : base(message, innerException) { }
}
