using System;

namespace BMS.Desktop.Core.Parsing;

/// <summary>
/// One Modbus RTU "read input registers" (function 0x04) request to a LuxPower inverter, relayed
/// through the BMS with command 0x81, and the decoding of its reply. Registers 0-27 hold the
/// same readings the BMS itself reports in command 0x71.
/// </summary>
public static class LuxPowerReadAll
{
    private const byte SlaveAddress = 0x01;
    private const byte ReadInputRegisters = 0x04;
    private const int RegisterCount = 28;

    public sealed record Values(
        int Ppv1W, double Vpv1V, int Ppv2W, double Vpv2V,
        int SocPercent, int SohPercent, double VbatV,
        int PchargeW, int PdischargeW, double VacRV, double FacHz,
        int PtouserW, int PinvW);

    /// <summary>01 04 0000 001C crc: registers 0-27 from address 1.</summary>
    public static byte[] BuildRequest()
    {
        var frame = new byte[] { SlaveAddress, ReadInputRegisters, 0x00, 0x00, 0x00, RegisterCount, 0, 0 };
        var crc = Crc16(frame.AsSpan(0, 6));
        frame[6] = (byte)crc;
        frame[7] = (byte)(crc >> 8);
        return frame;
    }

    /// <summary>Throws when the reply is short, an exception reply or fails its CRC.</summary>
    public static Values Decode(byte[] response)
    {
        var expectedLength = 3 + RegisterCount * 2 + 2;
        if (response.Length >= 2 && response[1] == (ReadInputRegisters | 0x80))
            throw new InvalidOperationException($"Inverter returned Modbus exception 0x{(response.Length > 2 ? response[2] : 0):X2}");
        if (response.Length < expectedLength || response[1] != ReadInputRegisters || response[2] != RegisterCount * 2)
            throw new InvalidOperationException($"Unexpected inverter reply ({response.Length} bytes)");

        var crc = Crc16(response.AsSpan(0, expectedLength - 2));
        if (response[expectedLength - 2] != (byte)crc || response[expectedLength - 1] != (byte)(crc >> 8))
            throw new InvalidOperationException("Inverter reply CRC mismatch");

        int Reg(int index) => (response[3 + index * 2] << 8) | response[4 + index * 2];

        return new Values(
            Ppv1W: Reg(7),
            Vpv1V: Reg(1) / 10.0,
            Ppv2W: Reg(8),
            Vpv2V: Reg(2) / 10.0,
            SocPercent: Reg(5) & 0xFF,
            SohPercent: Reg(5) >> 8,
            VbatV: Reg(4) / 10.0,
            PchargeW: Reg(10),
            PdischargeW: Reg(11),
            VacRV: Reg(12) / 10.0,
            FacHz: Reg(15) / 100.0,
            PtouserW: Reg(27),
            PinvW: Reg(16));
    }

    /// <summary>Modbus CRC-16: polynomial 0xA001 (reflected 0x8005), init 0xFFFF, sent low byte first.</summary>
    private static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}
