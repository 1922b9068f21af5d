namespace BMS.Desktop.Core.Can.Pbs.Models;

/// <summary>
/// The 19 two-bit fault groups of the pack-fault frame, in the order of PbsDecoders'
/// PackFaultStartBits (start bits 7, 5, 3, 1, 15, … 35); the aggregate error/warning bits use the
/// same order.
/// </summary>
public enum PbsFault
{
    Group00, Group01, Group02, Group03,
    Group04, Group05, Group06, Group07,
    Group08, Group09, Group10, Group11,
    Group12, Group13, Group14, Group15,
    Group16, Group17, Group18
}
