/*
 * Holds a reply to command 0x53 as pack, status, reason and provisioning bytes, and derives
 * success, provisioned state and a message text from them.
 */
namespace BMS.Desktop.Core.Parsing.Models
{
    public class ActivateProvisioningResponse : IParsedFrame
    {
        public byte CommandId => 0x53;
        public byte Pack { get; set; }
        public byte Status { get; set; }
        public byte Reason { get; set; }
        public byte ProvisioningStatus { get; set; }

        /// <summary>
        /// Both bytes must be zero, so Status 0 with Reason 0x02 still fails.
        /// </summary>
        public bool IsSuccess => Status == 0 && Reason == 0;
        /// <summary>
        /// Only the value 1 counts as provisioned.
        /// </summary>
        public bool IsProvisioned => ProvisioningStatus == 1;

        public string? ErrorMessage
        {
            get
            {
                // Reason 0x00 gives null, shown as None by ToString; any code above 0x05, such as
                // 0x07, falls to the hex text.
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
}
