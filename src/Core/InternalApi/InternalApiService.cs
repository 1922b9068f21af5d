/*
 * Calls the internal registration API through the injected HttpClient: it lists product types,
 * allocates a UUID, and registers a device under that UUID. Each method returns the deserialized
 * JSON body. A non-success status throws, from GetFromJsonAsync or EnsureSuccessStatusCode. A null
 * body becomes an empty array or string, except in registration, which throws
 * InvalidOperationException.
 */
using System.Net.Http.Json;
using BMS.Desktop.Core.InternalApi.Models;
using Microsoft.Extensions.Logging;

namespace BMS.Desktop.Core.InternalApi;

/// <summary>
/// Internal device-registration API (UUID provisioning tool). Request paths are relative to the
/// HttpClient's BaseAddress; HTTP errors are thrown as HttpRequestException.
/// </summary>
public class InternalApiService
{
    private const string ProductTypesPath = "api/internal/product-types";
    private const string UuidsPath = "api/internal/uuids";
    private const string DevicesPath = "api/internal/devices";

    private readonly HttpClient _httpClient;
    private readonly ILogger<InternalApiService> _logger;

    public InternalApiService(HttpClient httpClient, ILogger<InternalApiService> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<string[]> GetProductTypesAsync()
    {
        // A JSON null body gives an empty array rather than null, so callers can enumerate the
        // result directly.
        return await _httpClient.GetFromJsonAsync<string[]>(ProductTypesPath) ?? Array.Empty<string>();
    }

    public async Task<string> AllocateUuidAsync()
    {
        // The POST carries no content, so the server alone chooses the UUID.
        using var response = await _httpClient.PostAsync(UuidsPath, null);
        response.EnsureSuccessStatusCode();
        var allocation = await response.Content.ReadFromJsonAsync<UuidAllocationResponse>();
        _logger.LogInformation("Internal API allocated UUID {Uuid}", allocation?.Uuid);
        // Callers get an empty string, not null, when the body is null or has no uuid.
        return allocation?.Uuid ?? string.Empty;
    }

    public async Task<DeviceRegistrationResponse> RegisterDeviceAsync(DeviceRegistrationRequest request)
    {
        using var response = await _httpClient.PostAsJsonAsync(DevicesPath, request);
        response.EnsureSuccessStatusCode();
        var registration = await response.Content.ReadFromJsonAsync<DeviceRegistrationResponse>()
            ?? throw new InvalidOperationException("Internal API sent an empty registration answer");
        // The UUID is logged from the request because the response model has no UUID field.
        _logger.LogInformation("Internal API registered UUID {Uuid} as device {DeviceId}", request.Uuid, registration.DeviceId);
        return registration;
    }
}
