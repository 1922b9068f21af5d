/*
 * Enumerates two parameter protocol choices: Standard and Ev110.
 */
namespace BMS.Desktop.Core
{
    public enum ParameterProtocol
    {
        Standard,
        Ev110
    }
}
