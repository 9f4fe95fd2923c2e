/*
 * Exercises the license gate end to end: each test builds a gate on its own fresh config folder,
 * drives it through activation, validation, trial requests or server-URL changes, and then checks
 * both the returned decision and what the store has saved. The collection attribute keeps these
 * tests from running in parallel with each other, which matters because the gate helper changes a
 * process-wide environment variable.
 */
using RhinoLbmPlugin.Licensing;

namespace FastWind.Tests;

[Collection("Console")]
public class LicensingTests
{
    // A gate as Plugin builds it, on a fresh application-data folder, against the given server.
    private static LicenseGate Gate(string serverBaseUrl, out LicenseStore store)
    {
        // The variable is set before the LicenseStore is created, and a new temp folder is made
        // per call, so each test starts with no saved license.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("fastwind-").FullName);
        store = new LicenseStore();
        var client = new LicenseApiClient(new HttpClient { Timeout = TimeSpan.FromSeconds(5) }, serverBaseUrl + "api/v1/licenses/validate", serverBaseUrl + "api/v1/licenses/trial");
        return new LicenseGate(store, client, new MachineCodeProvider(), "1.0.0");
    }

    [Fact]
    public async Task NoLocalLicenseIsRefusedWithTheLicenseCommandHint()
    {
        var gate = Gate(HostSession.ServerBaseUrl, out _);

        var decision = await gate.ValidateForCommandAsync("FastWind");

        Assert.False(decision.IsAllowed);
        Assert.Equal(ValidationStatus.NoLocalLicense, decision.Status);
        Assert.Contains("FastWindLicense", decision.Message);
    }

    [Fact]
    public async Task KeyTheServerDoesNotKnowIsRefusedAndTheStatusSaved()
    {
        var gate = Gate(HostSession.ServerBaseUrl, out var store);
        Assert.True(gate.Activate("abc-123"));

        var decision = await gate.ValidateForCommandAsync("FastWind");

        Assert.False(decision.IsAllowed);
        Assert.Equal(ValidationStatus.NotFound, decision.Status);
        Assert.Equal(ValidationStatus.NotFound, store.Load()!.LastValidationStatus);
    }

    [Fact]
    public async Task UnreachableServerIsANetworkErrorAndSaved()
    {
        // Nothing is expected to listen on loopback port 1, so the validation request cannot
        // connect and must surface as NetworkError.
        var gate = Gate("http://127.0.0.1:1/", out var store);
        gate.Activate("abc-123");

        var decision = await gate.ValidateForCommandAsync("FastWind");

        Assert.False(decision.IsAllowed);
        Assert.Equal(ValidationStatus.NetworkError, decision.Status);
        Assert.Contains("Unable to reach license server", decision.Message);
        Assert.Equal(ValidationStatus.NetworkError, store.Load()!.LastValidationStatus);
    }

    [Fact]
    public void ActivateRefusesAnEmptyKeyAndNormalizesTheRest()
    {
        var gate = Gate(HostSession.ServerBaseUrl, out var store);

        // An empty key is rejected and leaves the store empty; a padded lower-case key is trimmed
        // and upper-cased, so " abc " is stored as "ABC".
        Assert.False(gate.Activate(""));
        Assert.Null(store.Load());
        Assert.True(gate.Activate(" abc "));
        Assert.Equal("ABC", store.Load()!.LicenseKey);
    }

    [Fact]
    public async Task TrialNeedsAnEmailAndCarriesTheServersRefusal()
    {
        var gate = Gate(HostSession.ServerBaseUrl, out _);

        // A whitespace-only email counts as missing and gets the local "email is required."
        // message rather than a server reply.
        var noEmail = await gate.RequestTrialAsync("  ", CancellationToken.None);
        var refused = await gate.RequestTrialAsync("user@example.com", CancellationToken.None);

        Assert.False(noEmail.IsSuccess);
        Assert.Equal("email is required.", noEmail.Message);
        Assert.False(refused.IsSuccess);
        Assert.Contains("403", refused.Message);
        Assert.Contains("Trial licenses are not issued by this server.", refused.Message);
        // A failed trial result carries no license to activate, so activation from it must be
        // refused.
        Assert.False(gate.ActivateFromTrial(refused));
    }

    [Fact]
    public void ServerUrlMustBeAbsoluteHttpAndIsNormalized()
    {
        var gate = Gate(HostSession.ServerBaseUrl, out var store);

        Assert.False(gate.UpdateServerBaseUrl("ftp://x", out _));
        Assert.False(gate.UpdateServerBaseUrl("not a url", out _));
        // A URL without a trailing slash gets one, and the normalized value is returned, served by
        // the gate and persisted in the store.
        Assert.True(gate.UpdateServerBaseUrl("http://127.0.0.1:5077", out var normalized));
        Assert.Equal("http://127.0.0.1:5077/", normalized);
        Assert.Equal("http://127.0.0.1:5077/", gate.GetServerBaseUrl());
        Assert.Equal("http://127.0.0.1:5077/", store.Load()!.ServerBaseUrl);
    }
}
