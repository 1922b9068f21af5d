/*
 * Resolves update settings from environment variables on every property read, with built-in
 * defaults, so a variable changed while the app runs affects later reads.
 */
using System;

namespace BMS.Desktop.Infrastructure
{
    public class UpdateConfiguration
    {
        // Default GitHub repository
        private const string DefaultGitHubRepo = "example-org/bms-desktop-app-native";

        // Default update feed URL
        private const string DefaultAzureUrl = "https://updates.example/releases";

        public UpdateSourceType SourceType
        {
            get
            {
                var sourceType = Environment.GetEnvironmentVariable("BMS_UPDATE_SOURCE");
                // An unset variable yields null and therefore Http; the lowercase comparison lets
                // "GitHub" or "GITHUB" select GitHub, while any other text falls back to Http.
                if (sourceType?.ToLower() == "github")
                {
                    return UpdateSourceType.GitHub;
                }
                // Default to HTTP/Azure Blob Storage
                return UpdateSourceType.Http;
            }
        }

        public string GitHubRepo
        {
            get
            {
                // The ?? fallback only replaces null, so a variable set to an empty string is
                // returned as empty instead of the default; HttpFeedUrl behaves the same way.
                return Environment.GetEnvironmentVariable("BMS_GITHUB_REPO") 
                    ?? DefaultGitHubRepo;
            }
        }

        public string HttpFeedUrl
        {
            get
            {
                // HTTP feed URL - default update feed
                return Environment.GetEnvironmentVariable("BMS_UPDATE_FEED_URL") 
                    ?? DefaultAzureUrl;
            }
        }

        public const string AppId = "Bellatra.BMS";
    }
}
