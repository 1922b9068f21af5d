/*
 * Lists attached PCAN channels for the channel dropdown through the managed PCAN-Basic wrapper
 * rather than the PcanApi bindings. It first asks for the channel count, then fills an array of
 * that size and turns each entry into a PcanChannelOption with a label and an availability flag.
 * Any failure is logged when a logger was given and yields an empty list, so callers never see an
 * exception.
 */
using Microsoft.Extensions.Logging;
using Peak.Can.Basic;

namespace BMS.Desktop.Core.Can;

/// <summary>
/// Discovers attached PCAN channels via <c>GetValue</c> / <see cref="TPCANParameter.AttachedChannels"/>.
/// </summary>
public sealed class PcanChannelDiscovery
{
    private readonly ILogger<PcanChannelDiscovery>? _logger;

    public PcanChannelDiscovery(ILogger<PcanChannelDiscovery>? logger = null)
    {
        _logger = logger;
    }

    public IReadOnlyList<PcanChannelOption> Discover()
    {
        try
        {
            var countStatus = PCANBasic.GetValue(
                PCANBasic.PCAN_NONEBUS,
                TPCANParameter.AttachedChannelsCount,
                out uint attachedCount,
                sizeof(uint));

            if (countStatus != TPCANStatus.PCAN_ERROR_OK)
            {
                _logger?.LogWarning("PCAN: AttachedChannelsCount failed with {Status}", countStatus);
                return [];
            }

            // Returns early when no channels are attached, so the second query is never made with
            // an empty buffer.
            if (attachedCount == 0)
            {
                return [];
            }

            var buffer = new TPCANChannelInformation[attachedCount];
            var status = PCANBasic.GetValue(
                PCANBasic.PCAN_NONEBUS,
                TPCANParameter.AttachedChannels,
                buffer);

            if (status != TPCANStatus.PCAN_ERROR_OK)
            {
                _logger?.LogWarning("PCAN: AttachedChannels failed with {Status}", status);
                return [];
            }

            var list = new List<PcanChannelOption>(capacity: (int)attachedCount);
            foreach (var info in buffer)
            {
                var handle = info.channel_handle;
                // Only PCAN_CHANNEL_AVAILABLE counts as selectable; every other condition sets
                // IsAvailable to false.
                var available = info.channel_condition == PCANBasic.PCAN_CHANNEL_AVAILABLE;
                var suffix = info.channel_condition switch
                {
                    PCANBasic.PCAN_CHANNEL_OCCUPIED => " (in use)",
                    PCANBasic.PCAN_CHANNEL_PCANVIEW => " (PCAN-View)",
                    PCANBasic.PCAN_CHANNEL_UNAVAILABLE => " (unavailable)",
                    _ => available ? string.Empty : " (unavailable)"
                };
                // For example, device name "PCAN-USB " with handle 0x51 in the available condition
                // gives "PCAN-USB (0x51)", while a blank name gives "Channel 0x51 (0x51)".
                var name = string.IsNullOrWhiteSpace(info.device_name)
                    ? $"Channel 0x{handle:X2}"
                    : info.device_name.Trim();

                list.Add(new PcanChannelOption
                {
                    Handle = handle,
                    DisplayName = $"{name} (0x{handle:X2}){suffix}",
                    IsAvailable = available
                });
            }

            return list;
        }
        catch (DllNotFoundException ex)
        {
            _logger?.LogWarning(ex, "PCAN-Basic DLL not found");
            return [];
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "PCAN channel discovery failed");
            return [];
        }
    }
}
