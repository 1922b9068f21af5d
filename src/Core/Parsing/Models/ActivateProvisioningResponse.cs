/*
 * Holds the parsed reply to an activation request (command 0x53) and turns its status, reason and
 * provisioning bytes into a success flag, a provisioned flag and a readable error message.
 */
namespace BMS.Desktop.Core.Parsing.Models;

public class ActivateProvisioningResponse : IParsedFrame
{
    public byte CommandId => 0x53;
    public byte Pack { get; set; }
    public byte Status { get; set; }
    public byte Reason { get; set; }
    public byte ProvisioningStatus { get; set; }

    /// <summary>
    /// Success needs both bytes to be zero, so Status 0x00 with Reason 0x02 still counts as
    /// failure.
    /// </summary>
    public bool IsSuccess => Status == 0x00 && Reason == 0x00;
    public bool IsProvisioned => ProvisioningStatus == 0x01;
    public string? ErrorMessage
    {
        get
        {
            // The message depends on Reason alone, whatever Status is; an unlisted code such as
            // 0x07 gives "Unknown error (reason code: 0x07)".
            return Reason switch
            {
                0x00 => null,
                0x01 => "Invalid activation key",
                0x02 => "License expired",
                0x03 => "Device already provisioned",
                0x04 => "Unsupported license type",
                0x05 => "Feature mask invalid",
                _ => $"Unknown error (reason code: 0x{Reason:X2})"
            };
        }
    }

    public override string ToString()
    {
        return $"ActivateProvisioningResponse [Pack: {Pack}, Status: 0x{Status:X2}, Reason: 0x{Reason:X2}, Provisioned: {IsProvisioned}, Error: {ErrorMessage ?? "None"}]";
    }
}
