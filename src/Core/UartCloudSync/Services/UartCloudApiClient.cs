/*
 * Sends realtime and debug payloads to the cloud by HTTP POST and reports the outcome as a bool
 * instead of throwing. Each post method checks the enabled flag, then builds the URL by joining
 * the base URL and an endpoint. It serializes with shared options, logs the request with its body
 * truncated, posts it, and on a non-success status logs the response body. Both methods use the
 * same HttpClient and serializer options, which are set once in the constructor.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BMS.Desktop.Core.UartCloudSync.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.UartCloudSync.Services;

/// <summary>
/// Client for communicating with BMS Web cloud API
/// </summary>
public class UartCloudApiClient
{
    private readonly HttpClient _httpClient;
    private readonly UartCloudSyncConfig _config;
    private readonly ILogger<UartCloudApiClient> _logger;
    /// <summary>
    /// Built once and reused for every payload; through its converter every DateTime in a payload
    /// is written as UTC text.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;
    
    // Limit JSON logging to prevent log file explosion (max ~16KB per payload)
    private const int MaxLoggedJsonChars = 16384;

    public UartCloudApiClient(
        HttpClient httpClient,
        UartCloudSyncConfig config,
        ILogger<UartCloudApiClient> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        
        // CamelCase applies only to properties without a JsonPropertyName attribute,
        // WhenWritingNull leaves null properties out of the body, and the converter replaces the
        // default DateTime format.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new UtcDateTimeConverter() }
        };
    }

    /// <summary>
    /// Posts realtime snapshot to cloud API
    /// </summary>
    public async Task<bool> PostRealtimeAsync(UartRealtimePayload payload)
    {
        // A disabled config returns false without touching the network, so the sync services log
        // it the same way as a failed upload.
        if (!_config.Enabled)
        {
            _logger.LogDebug("UART CLOUD REALTIME → Skipping upload, cloud sync disabled");
            return false;
        }

        try
        {
            // Plain concatenation adds no separator, so the slash between the base URL and the
            // endpoint must come from one of the two config values.
            var url = _config.ApiBaseUrl + _config.RealtimeEndpoint;
            var json = JsonSerializer.Serialize(payload, _jsonOptions);
            // The UTF-8 byte count can exceed the string length when the JSON holds non-ASCII
            // text; it is only logged and does not change what is sent.
            var requestBytes = Encoding.UTF8.GetByteCount(json);

            _logger.LogInformation(
                "UART CLOUD REALTIME → POST {Url} bytes={RequestBytes} json={Payload}",
                url,
                requestBytes,
                TruncateForLog(json));

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("UART CLOUD REALTIME → Upload successful");
                return true;
            }
            else
            {
                // The body is read only on failure, so the server's error text shows up in the
                // warning.
                var responseBody = await response.Content.ReadAsStringAsync();
                _logger.LogWarning(
                    "UART CLOUD REALTIME → Upload failed {StatusCode} {ReasonPhrase} body={Body}",
                    (int)response.StatusCode,
                    response.ReasonPhrase ?? response.StatusCode.ToString(),
                    TruncateForLog(responseBody));
                return false;
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(
                ex,
                "UART CLOUD REALTIME → Network error during upload");
            return false;
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogError(
                ex,
                "UART CLOUD REALTIME → Upload timeout");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "UART CLOUD REALTIME → Unexpected error during upload");
            return false;
        }
    }

    /// <summary>
    /// Posts debug info to cloud API
    /// </summary>
    public async Task<bool> PostDebugAsync(UartDebugPayload payload)
    {
        if (!_config.Enabled)
        {
            _logger.LogDebug("UART CLOUD DEBUG → Skipping upload, cloud sync disabled");
            return false;
        }

        try
        {
            // Same flow as PostRealtimeAsync; only the endpoint and the log prefix differ.
            var url = _config.ApiBaseUrl + _config.DebugEndpoint;
            var json = JsonSerializer.Serialize(payload, _jsonOptions);
            var requestBytes = Encoding.UTF8.GetByteCount(json);

            _logger.LogInformation(
                "UART CLOUD DEBUG → POST {Url} bytes={RequestBytes} json={Payload}",
                url,
                requestBytes,
                TruncateForLog(json));

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("UART CLOUD DEBUG → Upload successful");
                return true;
            }
            else
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                _logger.LogWarning(
                    "UART CLOUD DEBUG → Upload failed {StatusCode} {ReasonPhrase} body={Body}",
                    (int)response.StatusCode,
                    response.ReasonPhrase ?? response.StatusCode.ToString(),
                    TruncateForLog(responseBody));
                return false;
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(
                ex,
                "UART CLOUD DEBUG → Network error during upload");
            return false;
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogError(
                ex,
                "UART CLOUD DEBUG → Upload timeout");
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "UART CLOUD DEBUG → Unexpected error during upload");
            return false;
        }
    }

    /// <summary>
    /// Truncates text to prevent log file explosion
    /// </summary>
    private static string TruncateForLog(string text)
    {
        // Null or empty text is logged as a placeholder rather than a blank.
        if (string.IsNullOrEmpty(text))
            return "(empty)";
        
        // The limit counts UTF-16 chars, not bytes: a 16384-char body is logged whole, while a
        // 20000-char body is cut to its first 16384 chars plus the marker.
        if (text.Length <= MaxLoggedJsonChars)
            return text;
        
        return string.Concat(text.AsSpan(0, MaxLoggedJsonChars), "…(truncated)");
    }

    /// <summary>
    /// Converts DateTime to UTC ISO 8601 format
    /// </summary>
    private class UtcDateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// Reading hands the JSON string value to DateTime.Parse.
        /// </summary>
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return DateTime.Parse(reader.GetString()!);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // ToUniversalTime converts Local and Unspecified values and leaves Utc values
            // unchanged. For example, 14:30:05.1234 local at UTC+2 becomes "…T12:30:05.123Z":
            // "fff" keeps only milliseconds, and the invariant culture fixes the separators.
            writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
