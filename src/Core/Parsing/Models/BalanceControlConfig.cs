/*
 * Holds a pack number and a balancing on/off flag; unlike the other models here, its CommandId is
 * settable rather than fixed.
 */
namespace BMS.Desktop.Core.Parsing.Models;

public class BalanceControlConfig : IParsedFrame
{
    public byte CommandId { get; set; }
    public byte PackNumber { get; set; }
    public bool BalancingEnabled { get; set; }
}
