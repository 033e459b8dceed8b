using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanteRix.Services
{
    public class MetricsService
    {
        /// <summary>
        /// Reads the installed IIS appsettings.json for existing ServerAgent configuration.
        /// </summary>
        /// <param name="iisAppsettingsPath">Path to the installed IIS appsettings.json</param>
        /// <returns>Tuple of (ApiKey, Urls) or (null, null) if not found</returns>
        public static (string? ApiKey, string? Urls) DetectExistingServerAgent(string iisAppsettingsPath)
        {
            // A blank path or a missing file is treated the same as no configuration.
            if (string.IsNullOrEmpty(iisAppsettingsPath) || !File.Exists(iisAppsettingsPath))
                return (null, null);

            try
            {
                var root = JsonProperties.Parse(File.ReadAllText(iisAppsettingsPath));
                // GetValue<string> throws on a non-string value. The catch then drops both values,
                // even a valid Urls.
                var apiKey = root?["ServerAgent"]?["ApiKey"]?.GetValue<string>();
                var urls = root?["ServerAgent"]?["Urls"]?.GetValue<string>();
                return (apiKey, urls);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Sets <c>Metrics:EnabledMetrics</c> and <c>ServerAgent:Enabled</c>, <c>ApiKey</c> and <c>Urls</c> in the given
        /// appsettings.json, working on the raw JSON tree; does nothing when the file is missing.</summary>
        public static void ConfigureMetrics(string appsettingsPath, string customerId, bool enableMetrics, string? serverAgentApiKey, string? serverAgentUrls, bool enableServerAgent)
        {
            // A missing file is never created here.
            if (!File.Exists(appsettingsPath)) return;

            // A root that is not a JSON object is replaced. The rewritten file then holds only
            // these two sections.
            var root = JsonProperties.Parse(File.ReadAllText(appsettingsPath)) as JsonObject ?? new JsonObject();

            // Reusing the existing section keeps its other keys.
            var metrics = root["Metrics"] as JsonObject ?? new JsonObject();
            metrics["EnabledMetrics"] = enableMetrics;
            root["Metrics"] = metrics;

            var serverAgent = root["ServerAgent"] as JsonObject ?? new JsonObject();
            serverAgent["Enabled"] = enableServerAgent;
            // A null key or URL list is written as JSON null, overwriting any existing value.
            serverAgent["ApiKey"] = serverAgentApiKey;
            serverAgent["Urls"] = serverAgentUrls;
            root["ServerAgent"] = serverAgent;

            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(appsettingsPath, root.ToJsonString(options));
        }
    }
}
