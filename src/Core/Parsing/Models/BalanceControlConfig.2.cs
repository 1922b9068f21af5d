namespace BMS.Desktop.Core.Parsing.Models
{
    /// <summary>
    /// Represents balance control configuration reported by the BMS
    /// </summary>
    public class BalanceControlConfig : IParsedFrame
    {
        /// <summary>
        /// Command ID (low byte of command)
        /// </summary>
        public byte CommandId { get; set; }

        /// <summary>
        /// Pack number
        /// </summary>
        public byte PackNumber { get; set; }

        /// <summary>
        /// Whether balancing is enabled in the BMS configuration
        /// </summary>
        public bool BalancingEnabled { get; set; }
    }
}
