using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BMS.Desktop.Core.Parsing.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Can.Uds;

/// <summary>
/// History &amp; events download over UDS: queue info from DID 0x408D, and each file (0xFFFF = RAM,
/// otherwise a NOR sector index) uploaded with RequestUpload 0x35, TransferDataUpload 0x36 until
/// an empty block, then RequestTransferExit 0x37.
/// </summary>
public class UdsHistoryService
{
    /// <summary>NOR sector ring size; the serial path wraps its indices the same way.</summary>
    private const int NorSectorRingSize = 2048;

    private readonly UdsClient _udsClient;
    private readonly ILogger<UdsHistoryService> _logger;

    public UdsHistoryService(UdsClient udsClient, ILogger<UdsHistoryService> logger)
    {
        _udsClient = udsClient ?? throw new ArgumentNullException(nameof(udsClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<HistoryInfoResponse> ReadHistoryInfoAsync()
    {
        var (packIndex, ongoingBytes, writeIndex, readIndex) = await _udsClient.ReadHistoryInfoAsync();
        return new HistoryInfoResponse { PackNumber = packIndex, Ongoing = ongoingBytes, WI = writeIndex, RI = readIndex };
    }

    /// <summary>Committed NOR sectors between RI and WI in the ring; WI == RI gives 0.</summary>
    public ushort CommittedNorCount(ushort wi, ushort ri) => (ushort)((wi - ri + NorSectorRingSize) % NorSectorRingSize);

    /// <summary>Committed sector indices newest first: WI-1 down to RI, wrapping below 0.</summary>
    public List<ushort> NorSectorIndices(ushort wi, ushort ri)
    {
        var indices = new List<ushort>();
        for (int i = 1; i <= CommittedNorCount(wi, ri); i++)
        {
            indices.Add((ushort)((wi - i + NorSectorRingSize) % NorSectorRingSize));
        }
        return indices;
    }

    /// <summary>Uploads one file and returns its bytes; a failed block throws.</summary>
    public async Task<List<byte>> UploadFileIndexAsync(ushort fileIndex, Action<string> reportStatus)
    {
        await _udsClient.RequestUploadAsync(fileIndex);

        var data = new List<byte>();
        byte blockSeq = 1;
        while (true)
        {
            var (success, isEof, block) = await _udsClient.TransferDataUploadAsync(blockSeq);
            if (!success)
            {
                throw new InvalidOperationException($"TransferDataUpload block {blockSeq} failed for fileIndex=0x{fileIndex:X4}");
            }

            if (isEof)
            {
                break;
            }

            data.AddRange(block);
            reportStatus?.Invoke($"Uploading file 0x{fileIndex:X4}: {data.Count} bytes...");
            // The counter wraps from 255 to 0, as the firmware download does.
            blockSeq++;
        }

        await _udsClient.RequestTransferExitAsync();
        _logger.LogInformation("UDS History: fileIndex=0x{FileIndex:X4} uploaded, {Length} bytes", fileIndex, data.Count);
        return data;
    }
}
