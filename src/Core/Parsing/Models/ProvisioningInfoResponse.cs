/*
 * Holds one pack's provisioning reply to command 0x52, and keeps the command status separate from
 * the provisioning state.
 */
namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Represents a provisioning info response (0x52 - 82)
/// </summary>
public class ProvisioningInfoResponse : IParsedFrame
{
    public byte CommandId => 0x52; // 82
    /// <summary>
    /// Named Pack, not PackNumber as in the other responses.
    /// </summary>
    public byte Pack { get; set; }
    public byte Status { get; set; }
    public byte ProvisioningStatus { get; set; }
    public byte LicenseType { get; set; }
    public uint ExpiryTime { get; set; }
    public uint FeatureMask { get; set; }

    public bool IsSuccess => Status == 0;

    /// <summary>
    /// Only a value of exactly 1 counts as provisioned, so 0, 2 and higher all read false.
    /// </summary>
    public bool IsProvisioned => ProvisioningStatus == 1;

    public override string ToString()
    {
        return $"ProvisioningInfoResponse [Pack: {Pack}, Status: 0x{Status:X2}, Provisioned: {IsProvisioned}, LicenseType: {LicenseType}, ExpiryTime: {ExpiryTime}, FeatureMask: 0x{FeatureMask:X8}]";
    }
}
