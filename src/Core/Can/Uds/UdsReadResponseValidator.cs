/*
 * Decides whether a read-by-identifier reply fully answers the requested DIDs. Nulls, negative
 * replies (0x7F) and anything not starting with 0x62 fail. One DID needs its echo plus at least
 * one data byte. Several DIDs are walked in request order, each echo followed by a fixed length
 * taken from the dashboard DID tables.
 */
using System.Collections.Generic;

namespace BMS.Desktop.Core.Can.Uds;

internal static class UdsReadResponseValidator
{
    public static bool IsCompletePositiveReadResponse(byte[] response, IReadOnlyList<ushort> requestedDids)
    {
        if (response == null || response.Length < 3 || requestedDids.Count == 0)
        {
            return false;
        }

        if (response[0] == 0x7F)
        {
            return false;
        }

        if (response[0] != 0x62)
        {
            return false;
        }

        if (requestedDids.Count == 1)
        {
            ushort did = requestedDids[0];
            return ResponseDidMatches(response, 1, did) && response.Length > 3;
        }

        int offset = 1;
        foreach (ushort did in requestedDids)
        {
            if (!ResponseDidMatches(response, offset, did))
            {
                return false;
            }

            offset += 2;
            // A DID found in neither table, or marked variable length, fails the check because the
            // next DID's offset could not be located.
            if (!TryGetFixedDataLength(did, out int dataLen))
            {
                return false;
            }

            offset += dataLen;
        }

        // For example, DIDs with data lengths 2 and 4 give an offset of 1+2+2+2+4 = 11, so the
        // reply needs at least 11 bytes; extra trailing bytes are accepted.
        return offset <= response.Length;
    }

    private static bool ResponseDidMatches(byte[] response, int didOffset, ushort expectedDid)
    {
        if (didOffset + 2 > response.Length)
        {
            return false;
        }

        ushort responseDid = (ushort)((response[didOffset] << 8) | response[didOffset + 1]);
        return responseDid == expectedDid;
    }

    private static bool TryGetFixedDataLength(ushort did, out int dataLen)
    {
        foreach (var def in UdsDidDefinitions.DashboardCoreDids)
        {
            if (def.Did == did)
            {
                dataLen = def.Length;
                return !def.IsVariableLength;
            }
        }

        foreach (var def in UdsDidDefinitions.DashboardCapacityFaultDids)
        {
            if (def.Did == did)
            {
                dataLen = def.Length;
                return !def.IsVariableLength;
            }
        }

        dataLen = 0;
        return false;
    }
}
