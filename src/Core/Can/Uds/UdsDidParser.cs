using System.Buffers.Binary;

namespace BMS.Desktop.Core.Can.Uds
{
}
