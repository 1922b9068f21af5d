/*
 * Sends the two provisioning calls, verify-and-approve and complete, as JSON POSTs through one
 * shared helper. Each public method only chooses the path and the request and response types.
 * PostAsync builds the URL from the configured base, posts the request body, and reads the answer
 * back as JSON. Transport errors, non-success statuses and a null answer are turned into
 * ProvisioningException, so callers catch one exception type and get a message fit for the user.
 */
using System.Net.Http.Json;
using BMS.Desktop.Core.Provisioning.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.Provisioning;

/// <summary>
/// Talks to the cloud provisioning (licence activation) API: verify-and-approve before the device
/// is written, complete after. The answers are returned as they come; callers check the status.
/// </summary>
public class ProvisioningService
{
    // HTTP paths, relative to ProvisioningConfiguration.ApiBaseUrl.
    private const string VerifyPath = "api/provisioning/verify";
    private const string CompletePath = "api/provisioning/complete";

    private readonly HttpClient _httpClient;
    private readonly ProvisioningConfiguration _configuration;
    private readonly ILogger<ProvisioningService> _logger;

    /// <summary>
    /// Each dependency is required; a null argument throws ArgumentNullException at construction
    /// rather than on the first call.
    /// </summary>
    public ProvisioningService(HttpClient httpClient, ProvisioningConfiguration configuration, ILogger<ProvisioningService> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<ProvisioningVerifyResponse> VerifyAndApproveAsync(ProvisioningVerifyRequest request)
        => PostAsync<ProvisioningVerifyRequest, ProvisioningVerifyResponse>(VerifyPath, request);

    public Task<ProvisioningCompleteResponse> CompleteProvisioningAsync(ProvisioningCompleteRequest request)
        => PostAsync<ProvisioningCompleteRequest, ProvisioningCompleteResponse>(CompletePath, request);

    /// <summary>
    /// Transport failures and non-success HTTP statuses become ProvisioningException.
    /// </summary>
    private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest request)
    {
        var url = new Uri(new Uri(_configuration.ApiBaseUrl), path);
        _logger.LogInformation("Provisioning API: POST {Url}", url);
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.PostAsJsonAsync(url, request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // HttpClient reports its own timeout as TaskCanceledException, so a server that is too
            // slow also ends up here with the original exception kept as the inner exception.
            throw new ProvisioningException($"Cannot reach provisioning server: {ex.Message}", ex);
        }

        // Disposing here covers both the throw for a refused request and the normal return.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // The body goes only to the log; the user-facing message carries just the status
                // code and reason phrase.
                var body = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("Provisioning API {Path} returned {Status}: {Body}", path, (int)response.StatusCode, body);
                throw new ProvisioningException($"Provisioning server refused the request ({(int)response.StatusCode} {response.ReasonPhrase})");
            }

            // A JSON body of literal null deserializes to null and becomes this exception;
            // malformed JSON raises the serializer's own exception instead.
            return await response.Content.ReadFromJsonAsync<TResponse>()
                ?? throw new ProvisioningException("Provisioning server sent an empty answer");
        }
    }
}
