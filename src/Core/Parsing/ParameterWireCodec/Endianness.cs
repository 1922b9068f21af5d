/*
 * Byte-order setting passed to the codec; BigEndian is an alias of Big.
 */
namespace BMS.Desktop.Core.Parsing.ParameterWireCodec
{
    public enum Endianness
    {
        Big,
        BigEndian = Big
    }
}
