/*
 * Checks for and installs application updates through Velopack, choosing between a plain HTTP feed
 * and a GitHub repository from UpdateConfiguration. CheckForUpdatesAsync builds an update source,
 * asks an UpdateManager for an UpdateInfo and turns every failure into a logged null so startup
 * can continue. DownloadAndApplyUpdateAsync takes that UpdateInfo, builds a fresh source and
 * manager the same way, downloads the packages, then applies them and restarts. While a check
 * runs, an HttpEventListener copies System.Net request events into debug logs and is disposed when
 * the check ends.
 */
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;
using System.Threading.Tasks;
using System;
using System.Net.Http;
using System.Diagnostics.Tracing;

namespace BMS.Desktop.Infrastructure
{
    /// <summary>
    /// Holds no state beyond the injected logger and configuration, so each call re-reads the
    /// environment-backed settings and builds its own source and manager.
    /// </summary>
    public class UpdateService
    {
        private readonly ILogger<UpdateService> _logger;
        private readonly UpdateConfiguration _config;

        public UpdateService(ILogger<UpdateService> logger, UpdateConfiguration config)
        {
            _logger = logger;
            _config = config;
            
            _logger.LogInformation("UpdateService initialized with configuration:");
            _logger.LogInformation("  Source Type: {SourceType}", _config.SourceType);
            
            // SourceType is read from the environment at construction only for logging; later
            // calls read it again and may see a different value.
            if (_config.SourceType == UpdateSourceType.Http)
            {
                // Don't log full URL for security - just indicate it's configured
                _logger.LogInformation("  HTTP Feed URL: (configured)");
            }
            else
            {
                _logger.LogInformation("  GitHub Repo: {Repo}", _config.GitHubRepo);
            }
            
            _logger.LogInformation("  App ID: {AppId}", UpdateConfiguration.AppId);
        }

        public async Task<UpdateInfo?> CheckForUpdatesAsync()
        {
            // Log HTTP requests to capture the actual URL being called
            var httpListener = new HttpEventListener(_logger);
            
            // The listener is created before the try so the finally block disposes it on every
            // path, including the early returns.
            try
            {
                _logger.LogInformation("Checking for updates (Source: {SourceType})", _config.SourceType);

                IUpdateSource source;
                
                if (_config.SourceType == UpdateSourceType.Http)
                {
                    // Only reached when the variable holds an empty or whitespace value, since an
                    // unset variable falls back to the default feed URL.
                    if (string.IsNullOrWhiteSpace(_config.HttpFeedUrl))
                    {
                        _logger.LogError("HTTP update source selected but BMS_UPDATE_FEED_URL environment variable is not set");
                        return null;
                    }
                    
                    _logger.LogInformation("Using HTTP update source (URL configured)");
                    source = new SimpleWebSource(_config.HttpFeedUrl);
                }
                else
                {
                    // GitHub repository format: "owner/repo"
                    _logger.LogInformation("Using GitHub update source: {Repo}", _config.GitHubRepo);
                    // Create GithubSource with repository identifier
                    source = new GithubSource($"https://github.com/{_config.GitHubRepo}", null, false);
                }
                
                _logger.LogInformation("Initializing UpdateManager...");
                var mgr = new UpdateManager(source);

                // Check for updates
                _logger.LogInformation("Querying update source for available updates...");
                _logger.LogInformation("HTTP request logging is active - will capture actual URL...");
                // A null result means no newer release was found; together with the catch blocks
                // below, the caller receives either an UpdateInfo or null.
                var updateInfo = await mgr.CheckForUpdatesAsync();
                
                if (updateInfo == null)
                {
                    _logger.LogInformation("No updates available (current version is up to date)");
                    return null;
                }

                _logger.LogInformation("Update available: {Version}", updateInfo.TargetFullRelease.Version);
                _logger.LogInformation("Update package file: {FileName}", updateInfo.TargetFullRelease.FileName);
                return updateInfo;
            }
            catch (HttpRequestException httpEx)
            {
                // This handler must come before the general Exception handler, otherwise HTTP
                // failures would never reach it and their status details would not be logged.
                _logger.LogError(httpEx, "HTTP request failed during update check");
                _logger.LogError("HTTP Error: {Message}", httpEx.Message);
                // StatusCode is null when no response arrived, such as on a DNS or connection
                // failure, so "Unknown" is logged instead.
                _logger.LogError("Status Code: {StatusCode}", httpEx.StatusCode?.ToString() ?? "Unknown");
                
                // The 404 hint depends on the exception message text containing those digits, not
                // on the StatusCode property.
                if (httpEx.Message.Contains("404"))
                {
                    _logger.LogError("404 Not Found - The requested URL does not exist");
                    _logger.LogError("This usually means Velopack is constructing a different URL than expected");
                    // Doubled braces escape the logging template so {baseUrl} is printed literally
                    // instead of being treated as a placeholder.
                    _logger.LogError("Common patterns: {{baseUrl}}/win/RELEASES or {{baseUrl}}/RELEASES-win");
                }
                
                if (httpEx.InnerException != null)
                {
                    _logger.LogError("Inner HTTP exception: {InnerMessage}", httpEx.InnerException.Message);
                }
                
                _logger.LogWarning("App will continue to start normally despite update check failure.");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check for updates. Error: {Message}", ex.Message);
                _logger.LogError("Exception type: {Type}", ex.GetType().Name);
                _logger.LogError("Stack trace: {StackTrace}", ex.StackTrace);
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {InnerMessage}", ex.InnerException.Message);
                }
                _logger.LogWarning("App will continue to start normally despite update check failure.");
                return null;
            }
            finally
            {
                // Disposing stops the listener from receiving events, so network logging covers
                // only this check and not the later download.
                httpListener?.Dispose();
            }
        }

        /// <summary>
        /// Expects the UpdateInfo returned by CheckForUpdatesAsync; a null argument fails when the
        /// version is read inside the try and is only logged.
        /// </summary>
        public async Task DownloadAndApplyUpdateAsync(UpdateInfo updateInfo)
        {
            try
            {
                _logger.LogInformation("Starting update download: {Version}", updateInfo.TargetFullRelease.Version);
                _logger.LogInformation("Update package file: {FileName}", updateInfo.TargetFullRelease.FileName);
                
                IUpdateSource source;
                
                // The source is rebuilt from configuration instead of reused from the check, so an
                // environment change between the two calls would switch sources.
                if (_config.SourceType == UpdateSourceType.Http)
                {
                    if (string.IsNullOrWhiteSpace(_config.HttpFeedUrl))
                    {
                        _logger.LogError("HTTP update source selected but BMS_UPDATE_FEED_URL is not set");
                        return;
                    }
                    
                    _logger.LogInformation("Downloading from: {Url}", _config.HttpFeedUrl);
                    source = new SimpleWebSource(_config.HttpFeedUrl);
                }
                else
                {
                    _logger.LogInformation("Downloading from GitHub: {Repo}", _config.GitHubRepo);
                    // Create GithubSource with repository identifier
                    source = new GithubSource($"https://github.com/{_config.GitHubRepo}", null, false);
                }
                
                var updateManager = new UpdateManager(source);
                
                _logger.LogInformation("Downloading update packages...");
                await updateManager.DownloadUpdatesAsync(updateInfo);
                // ApplyUpdatesAndRestart hands control to Velopack's updater and exits the current
                // process, so on success nothing after it runs.
                _logger.LogInformation("Update downloaded successfully. Applying and restarting...");
                
                // Apply and restart
                updateManager.ApplyUpdatesAndRestart(updateInfo);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the returned task completes normally
                // either way and the caller cannot tell success from failure.
                _logger.LogError(ex, "Failed to download or apply update. Error: {Message}", ex.Message);
                _logger.LogError("Exception type: {Type}", ex.GetType().Name);
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {InnerMessage}", ex.InnerException.Message);
                }
            }
        }
    }

    // Helper class to log HTTP requests from .NET HttpClient
    internal class HttpEventListener : EventListener
    {
        private readonly ILogger _logger;

        public HttpEventListener(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Called for each existing and newly created EventSource; only the three networking
        /// sources are enabled, at Verbose so every event they emit reaches OnEventWritten.
        /// </summary>
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            // Listen to HTTP client events
            if (eventSource.Name == "System.Net.Http" || 
                eventSource.Name == "System.Net.Sockets" ||
                eventSource.Name == "System.Net.NameResolution")
            {
                EnableEvents(eventSource, EventLevel.Verbose);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // The try keeps any exception from escaping this callback into the code that raised
            // the event.
            try
            {
                // Log HTTP request events that might contain URL information
                if (eventData.EventName == "RequestStart" || 
                    eventData.EventName == "RequestStop" ||
                    eventData.EventName == "RequestFailed")
                {
                    var message = $"HTTP Event: {eventData.EventName}";
                    
                    // Extract any URL information from event payload
                    if (eventData.Payload != null && eventData.Payload.Count > 0)
                    {
                        // Payload values are appended by position and null entries are skipped but
                        // keep their index, e.g. three values with the middle one null give "HTTP
                        // Event: RequestStop, Arg0: x, Arg2: z".
                        for (int i = 0; i < eventData.Payload.Count; i++)
                        {
                            var payload = eventData.Payload[i];
                            if (payload != null)
                            {
                                message += $", Arg{i}: {payload}";
                            }
                        }
                    }
                    
                    // Written at Debug level, so these lines only appear when the logger's minimum
                    // level admits debug messages.
                    _logger.LogDebug(message);
                }
            }
            catch
            {
                // Ignore errors in event listener
            }
        }
    }
}
