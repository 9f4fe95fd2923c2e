/*
 * Builds the plugin's licensing setup once, in the constructor. A local store, a machine code
 * source, and an HTTP client with a five-second timeout and an optional proxy are passed to an API
 * client, and then to the gate exposed on the instance. Endpoints come from environment variables
 * when those are set and non-blank, and from built-in defaults otherwise. A non-blank server base
 * address loaded from the store is applied afterwards.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.PlugIns;
using RhinoLbmPlugin.Licensing;

namespace RhinoLbmPlugin
{
  [Guid("7de8e7da-ad6f-4ff2-8286-3eb5f6632068")]
  public sealed class Plugin : PlugIn
  {
    /// <summary>
    /// Set by the constructor, so it stays null until the constructor has run.
    /// </summary>
    public static Plugin Instance { get; private set; }

    public LicenseGate LicenseGate { get; }

    /// <summary>
    /// Falls back to 0.0.0 when the assembly carries no version.
    /// </summary>
    public string PluginVersion =>
      Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

    public Plugin()
    {
      Instance = this;

      var store = new LicenseStore();
      var machineCodeProvider = new MachineCodeProvider();

      var httpClient = new HttpClient(new HttpClientHandler
      {
        UseProxy = ShouldUseProxy(),
      });
      httpClient.Timeout = TimeSpan.FromSeconds(5);

      string validateUrl = Environment.GetEnvironmentVariable("FASTWIND_LICENSE_VALIDATE_URL")?.Trim() ?? string.Empty;
      if (string.IsNullOrWhiteSpace(validateUrl))
      {
        validateUrl = "https://license.example//api/v1/licenses/validate";
      }

      string trialUrl = Environment.GetEnvironmentVariable("FASTWIND_LICENSE_TRIAL_URL")?.Trim() ?? string.Empty;
      if (string.IsNullOrWhiteSpace(trialUrl))
      {
        trialUrl = "https://license.example//api/v1/licenses/trial";
      }

      var apiClient = new LicenseApiClient(httpClient, validateUrl, trialUrl);
      string savedServerBaseUrl = store.Load()?.ServerBaseUrl;
      if (!string.IsNullOrWhiteSpace(savedServerBaseUrl))
      {
        // Both out results are discarded, so construction continues with this client whatever the
        // call reports.
        apiClient.TrySetServerBaseUrl(savedServerBaseUrl, out _, out _);
      }

      LicenseGate = new LicenseGate(store, apiClient, machineCodeProvider, PluginVersion);
    }

    /// <summary>
    /// Only 1, true, yes or on enable the proxy, after trimming and in any case; unset, blank or
    /// any other value leaves it off.
    /// </summary>
    private static bool ShouldUseProxy()
    {
      string value = Environment.GetEnvironmentVariable("FASTWIND_LICENSE_USE_PROXY")?.Trim();
      if (string.IsNullOrWhiteSpace(value))
      {
        return false;
      }

      return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
    }
  }
}
