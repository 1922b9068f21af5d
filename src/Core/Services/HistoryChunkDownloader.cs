using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BMS.Desktop.Core.Parsing.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Services;

/// <summary>
/// Downloads a file fully via chunked 0x2C sequential read protocol.
/// Handles retry logic (max 3 attempts per chunk) and SKIP commands on persistent failure.
/// </summary>
public class HistoryChunkDownloader
{
    private readonly BmsClient _bmsClient;
    private readonly ILogger<HistoryChunkDownloader> _logger;
    private const int MaxChunkRetries = 3;
    /// <summary>
    /// The same values mean different things by direction. 0xFFFF is NEXT when sent and EOF when
    /// received, and 0xFFFE is SKIP when sent and SKIP-ACK when received.
    /// </summary>
    private const ushort ChunkControl_NEXT = 0xFFFF;  // Request next sequential chunk
    private const ushort ChunkControl_SKIP = 0xFFFE;  // Skip current chunk on timeout (0xFFFE)
    private const ushort ChunkIndex_EOF = 0xFFFF;     // Firmware: no more chunks
    private const ushort ChunkIndex_SKIP_ACK = 0xFFFE; // Firmware: skipped chunk ack

    public HistoryChunkDownloader(BmsClient bmsClient, ILogger<HistoryChunkDownloader> logger)
    {
        _bmsClient = bmsClient ?? throw new ArgumentNullException(nameof(bmsClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Downloads a file from the BMS via chunked 0x2C reads.
    /// Retries each chunk up to 3 times on timeout before sending SKIP.
    /// Continues until receiving EOF (ChunkIndex=0xFFFF).
    /// </summary>
    public async Task<DownloadResult> DownloadFileIndexAsync(
        ushort packSubIndex,
        ushort fileIndex,
        TimeSpan timeout)
    {
        // Failed or skipped chunks add no bytes, so Data is the received chunks joined together,
        // and offsets after a gap shift.
        var allData = new List<byte>();
        var failedChunks = new List<int>();
        // Counts responses handled, not firmware indices. It advances by one per response whatever
        // ChunkIndex says.
        int expectedChunkNumber = 0;

        _logger.LogDebug(
            "Starting chunked download for fileIndex={FileIndex}",
            fileIndex);

        while (true)  // Infinite loop, break on EOF; safeguard against protocol inconsistencies
        {
            // A response always comes back. When SKIP itself fails, it is the last response seen
            // or a built EOF that ends this loop.
            var (success, response) = await FetchChunkWithRetryAsync(
                packSubIndex,
                fileIndex,
                expectedChunkNumber,
                timeout);

            // Handle EOF
            if (response.ChunkIndex == ChunkIndex_EOF)
            {
                // EOF is checked before success, so the download ends here even after failed
                // attempts. The chunk being fetched is then recorded as failed.
                if (!success)
                {
                    failedChunks.Add(expectedChunkNumber);
                }
                _logger.LogDebug(
                    "Received EOF for fileIndex={FileIndex} after {ChunkCount} chunks",
                    fileIndex,
                    expectedChunkNumber);
                break;
            }

            // Handle SKIP-ACK
            if (response.ChunkIndex == ChunkIndex_SKIP_ACK)
            {
                _logger.LogDebug(
                    "Received SKIP-ACK for fileIndex={FileIndex}, chunk {ChunkNumber}",
                    fileIndex,
                    expectedChunkNumber);
                // The continue skips both the append and the chunk-count check below.
                failedChunks.Add(expectedChunkNumber);
                expectedChunkNumber++;
                continue;
            }

            // Verify sequence: chunk index should match expected chunk number
            if (response.ChunkIndex != expectedChunkNumber)
            {
                // A mismatch is only logged. The data is still appended, and numbering continues
                // from the expected value.
                _logger.LogWarning(
                    "Chunk index mismatch: expected {Expected}, got {Actual} for fileIndex={FileIndex}",
                    expectedChunkNumber,
                    response.ChunkIndex,
                    fileIndex);
            }

            // Append chunk data (or record failure if exceeded retries)
            if (success && response.FileData.Length > 0)
            {
                allData.AddRange(response.FileData);
                _logger.LogTrace(
                    "Added {ByteCount} bytes from chunk {ChunkNumber} of fileIndex={FileIndex}",
                    response.FileData.Length,
                    response.ChunkIndex,
                    fileIndex);
            }
            else
            {
                _logger.LogWarning(
                    "Failed to fetch chunk {ChunkNumber} of fileIndex={FileIndex}",
                    expectedChunkNumber,
                    fileIndex);
                // This branch also catches an empty chunk from a successful fetch, and a normal
                // chunk returned after SKIP, whose data is not kept.
                failedChunks.Add(expectedChunkNumber);
            }

            expectedChunkNumber++;

            // Safeguard: prevent infinite loop from malformed firmware
            if (expectedChunkNumber > 100)
            {
                // The check runs after the increment, so chunks 0 to 100, which is 101 responses,
                // are handled before aborting.
                _logger.LogError(
                    "Download exceeded maximum chunk count (100) for fileIndex={FileIndex}, aborting",
                    fileIndex);
                break;
            }
        }

        _logger.LogInformation(
            "Completed download for fileIndex={FileIndex}: {TotalBytes} bytes, {FailedCount} failed chunks",
            fileIndex,
            allData.Count,
            failedChunks.Count);

        // FailedChunks holds expected chunk numbers, not firmware ChunkIndex values.
        return new DownloadResult
        {
            Data = allData.ToArray(),
            FailedChunks = failedChunks
        };
    }

    /// <summary>
    /// Fetches a single chunk with retry logic.
    /// Sends SKIP command if all 3 attempts fail.
    /// </summary>
    private async Task<(bool Success, HistoryDataResponse Response)> FetchChunkWithRetryAsync(
        ushort packSubIndex,
        ushort fileIndex,
        int chunkNumber,
        TimeSpan timeout)
    {
        // Null until an attempt fails. It then holds the control value for the next attempt.
        ushort? nextChunk = null;
        HistoryDataResponse? lastResponse = null;

        for (int attempt = 1; attempt <= MaxChunkRetries; attempt++)
        {
            try
            {
                // First request uses CHUNK_NEXT (0xFFFF); retries resume at last received chunk index
                var chunkControl = attempt == 1 ? ChunkControl_NEXT : nextChunk ?? (ushort)chunkNumber;

                _logger.LogTrace(
                    "Fetch attempt {Attempt}/{MaxAttempts} for fileIndex={FileIndex}, chunk {ChunkNumber}, control=0x{Control:X4}",
                    attempt,
                    MaxChunkRetries,
                    fileIndex,
                    chunkNumber,
                    chunkControl);

                var response = await _bmsClient.GetHistoryDataAsync(
                    packSubIndex,
                    fileIndex,
                    chunkControl,
                    timeout);

                // Kept so that a failed SKIP can still hand back a response.
                lastResponse = response;

                // IsValidResponse accepts every non-null response, so retries here are driven by
                // exceptions.
                if (IsValidResponse(response))
                {
                    _logger.LogTrace(
                        "Successfully fetched chunk {ChunkNumber} of fileIndex={FileIndex}",
                        chunkNumber,
                        fileIndex);
                    return (true, response);
                }

                // Determine next attempt chunk control.
                // For normal chunks: resume at last received index.
                if (response.ChunkIndex < ChunkIndex_SKIP_ACK) // Normal chunk
                {
                    nextChunk = response.ChunkIndex;
                }
                else // EOF or SKIP-ACK; resume at chunkNumber
                {
                    nextChunk = (ushort)chunkNumber;
                }

                _logger.LogWarning(
                    "Invalid response on attempt {Attempt} for fileIndex={FileIndex}, chunk {ChunkNumber}",
                    attempt,
                    fileIndex,
                    chunkNumber);
            }
            catch (TimeoutException ex)
            {
                _logger.LogWarning(
                    ex,
                    "Timeout on attempt {Attempt}/{MaxAttempts} for fileIndex={FileIndex}, chunk {ChunkNumber}",
                    attempt,
                    MaxChunkRetries,
                    fileIndex,
                    chunkNumber);
                // On timeout, retry with current chunkNumber
                nextChunk = (ushort)chunkNumber;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Error on attempt {Attempt}/{MaxAttempts} for fileIndex={FileIndex}, chunk {ChunkNumber}",
                    attempt,
                    MaxChunkRetries,
                    fileIndex,
                    chunkNumber);
                nextChunk = (ushort)chunkNumber;
            }
        }

        // If we get here, all 3 attempts failed: send SKIP command
        _logger.LogWarning(
            "All {MaxRetries} attempts failed for fileIndex={FileIndex}, chunk {ChunkNumber}, sending SKIP",
            MaxChunkRetries,
            fileIndex,
            chunkNumber);

        try
        {
            // SKIP is sent once and never retried.
            var skipResponse = await _bmsClient.GetHistoryDataAsync(
                packSubIndex,
                fileIndex,
                ChunkControl_SKIP,  // Send SKIP control
                timeout);

            _logger.LogDebug(
                "SKIP command sent for fileIndex={FileIndex}, chunk {ChunkNumber}",
                fileIndex,
                chunkNumber);

            // Success is false even if the reply carries data. The caller records the chunk as
            // failed whatever the reply is.
            return (false, skipResponse);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to send SKIP command for fileIndex={FileIndex}, chunk {ChunkNumber}",
                fileIndex,
                chunkNumber);

            // Return last received response or an EOF chunk
            return (false, lastResponse ?? new HistoryDataResponse
            {
                PackNumber = 0,
                FileIndex = fileIndex,
                ChunkIndex = ChunkIndex_EOF,
                FileData = Array.Empty<byte>()
            });
        }
    }

    /// <summary>
    /// Returns whether the firmware response can be used; any non-null response is accepted.
    /// </summary>
    private bool IsValidResponse(HistoryDataResponse response)
    {
        if (response == null)
            return false;

        // SKIP-ACK responses are valid - they confirm the skip was processed
        if (response.ChunkIndex == ChunkIndex_SKIP_ACK)
        {
            return true;
        }

        // EOF responses are valid - they indicate completion
        if (response.ChunkIndex == ChunkIndex_EOF)
        {
            return true;
        }

        // Regular chunks: data content is not validated
        return true;
    }
}
