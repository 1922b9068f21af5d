/*
 * Parsed reply to UUID command 0x51, carrying the pack number, a status byte and the raw UUID
 * bytes, and rendering the UUID as hyphenated hex text when it is read.
 */
using System;

namespace BMS.Desktop.Core.Parsing.Models;

/// <summary>
/// Ответ на команду UUID (0x51)
/// </summary>
public class UuidResponse : IParsedFrame
{
    public byte CommandId => 0x51;
    public byte PackNumber { get; set; }
    public byte Status { get; set; } // 0x00 — OK
    
    /// <summary>
    /// UUID (16 байт)
    /// </summary>
    public byte[] UuidBytes { get; set; } = Array.Empty<byte>();
    
    /// <summary>
    /// Возвращает UUID как строку.
    /// </summary>
    public string Uuid => FormatUuid(UuidBytes);

    public bool IsSuccess => Status == 0x00;
    
    private static string FormatUuid(byte[] uuidBytes)
    {
        // A null array or any length other than 16 yields the all-zero UUID text rather than
        // throwing.
        if (uuidBytes == null || uuidBytes.Length != 16)
            return "00000000-0000-0000-0000-000000000000";
        
        // Bytes are written in array order as uppercase hex in 4-2-2-2-6 byte groups with
        // BitConverter's dashes stripped, so bytes 00 01 02 03 begin 00010203-.
        return $"{BitConverter.ToString(uuidBytes, 0, 4).Replace("-", "")}-" +
               $"{BitConverter.ToString(uuidBytes, 4, 2).Replace("-", "")}-" +
               $"{BitConverter.ToString(uuidBytes, 6, 2).Replace("-", "")}-" +
               $"{BitConverter.ToString(uuidBytes, 8, 2).Replace("-", "")}-" +
               $"{BitConverter.ToString(uuidBytes, 10, 6).Replace("-", "")}";
    }

    public override string ToString()
    {
        return $"UuidResponse [Pack: {PackNumber}, Status: 0x{Status:X2}, UUID: {Uuid}]";
    }
}
