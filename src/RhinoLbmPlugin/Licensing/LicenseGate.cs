/*
 * Keeps a locally stored LicenseState in step with a remote license API. Activation and trial
 * results are written through LicenseStore. Each command check reads the stored key, sends it with
 * the current machine code to the server, writes the server's answer back and only then decides.
 * Methods that touch the state load it from the store on each call, change it and save it, and the
 * gate itself keeps no copy. Server strings for status and license type become enums here, and a
 * missing server reply is recorded as NetworkError and denies access. RequestTrialAsync only
 * returns a decision, which must then be passed to ActivateFromTrial to store the key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoLbmPlugin.Licensing
{
    // LicenseGate orchestrates license state persistence and online validation.
    public sealed class LicenseGate
    {
        /// <summary>
        /// Sent in every trial and validation request and used as the command name by
        /// SyncWithServerAsync. When the server returns a non-empty feature list, IsAllowed
        /// requires this code to be in it.
        /// </summary>
        public const string ProductCode = "FastWind";
        public const string DefaultServerBaseUrl = "https://license.example/";

        private readonly LicenseStore _store;
        private readonly LicenseApiClient _apiClient;
        private readonly MachineCodeProvider _machineCodeProvider;
        /// <summary>
        /// Passed unchanged in each ValidationRequest.
        /// </summary>
        private readonly string _pluginVersion;

        public LicenseGate(
            LicenseStore store,
            LicenseApiClient apiClient,
            MachineCodeProvider machineCodeProvider,
            string pluginVersion)
        {
            _store = store;
            _apiClient = apiClient;
            _machineCodeProvider = machineCodeProvider;
            _pluginVersion = pluginVersion;
        }

        public string GetMachineCode()
        {
            return _machineCodeProvider.GetMachineCode();
        }

        public string GetLicenseFilePath()
        {
            return _store.GetLicenseFilePath();
        }

        public string GetServerBaseUrl()
        {
            return _apiClient.ServerBaseUrl;
        }

        /// <summary>
        /// The API client validates and normalizes the URL first. Only when it accepts is the
        /// normalized value written to the stored state, starting from a new state if none exists.
        /// On success message holds the normalized URL. On failure it holds the client's reason and
        /// nothing is saved.
        /// </summary>
        public bool UpdateServerBaseUrl(string serverBaseUrl, out string message)
        {
            if (!_apiClient.TrySetServerBaseUrl(serverBaseUrl, out var normalized, out var reason))
            {
                message = reason;
                return false;
            }

            var state = _store.Load() ?? new LicenseState();
            state.ServerBaseUrl = normalized;
            _store.Save(state);
            message = normalized;
            return true;
        }

        public void SaveTrialEmail(string? email)
        {
            var normalized = (email ?? string.Empty).Trim();
            var state = _store.Load() ?? new LicenseState();
            if (string.Equals(state.TrialEmail, normalized, StringComparison.Ordinal))
            {
                return;
            }

            state.TrialEmail = normalized;
            if (string.IsNullOrWhiteSpace(state.ServerBaseUrl))
            {
                state.ServerBaseUrl = GetServerBaseUrl();
            }

            _store.Save(state);
        }

        /// <summary>
        /// Returns null when the store has nothing. Otherwise a null Features list is replaced with
        /// an empty one so callers can enumerate it without checks.
        /// </summary>
        public LicenseState? GetLocalState()
        {
            var state = _store.Load();
            if (state is null)
            {
                return null;
            }

            state.Features ??= new List<string>();

            return state;
        }

        /// <summary>
        /// Builds a summary from local data only, with no server call. A missing state or blank key
        /// gives the apply-for-trial text. With an expiry, the wording follows the stored Status,
        /// and any status other than Valid or Expired (Unknown, NetworkError and so on) gets the
        /// neutral "found" wording. Without an expiry only a generic loaded message is returned.
        /// </summary>
        public string BuildLocalStatusMessage()
        {
            var state = GetLocalState();
            if (state is null || string.IsNullOrWhiteSpace(state.LicenseKey))
            {
                return "No local license found. Apply for a trial license before first use.";
            }

            if (state.ExpiresAtUtc.HasValue)
            {
                var timeText = FormatUtcMinute(state.ExpiresAtUtc);
                return state.Status switch
                {
                    ValidationStatus.Valid => $"Local license loaded. Expires at {timeText} UTC.",
                    ValidationStatus.Expired => $"Local license has expired at {timeText} UTC.",
                    _ => $"Local license found. Expires at {timeText} UTC.",
                };
            }

            return "Local license loaded.";
        }

        /// <summary>
        /// Trims and upper-cases the key, so " abc-12 " becomes "ABC-12", and rejects blank input.
        /// The key is saved with no server call, with Unknown status and no type or expiry; the
        /// next ValidateForCommandAsync is the online check. Returns what the store's Save reports.
        /// </summary>
        public bool Activate(string licenseKey)
        {
            var trimmed = (licenseKey ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return false;
            }

            return SaveActivatedLicense(
                licenseKey: trimmed,
                licenseType: null,
                expiresAtUtc: null,
                status: null,
                message: "License key saved locally. It will be validated online on next FastWind run.");
        }

        /// <summary>
        /// Saves a successful trial decision. Status is Valid only when the server supplied an
        /// expiry, otherwise Unknown, so a trial without an expiry stays unconfirmed until the next
        /// online validation.
        /// </summary>
        public bool ActivateFromTrial(TrialRequestDecision decision)
        {
            if (!decision.IsSuccess || string.IsNullOrWhiteSpace(decision.LicenseKey))
            {
                return false;
            }

            return SaveActivatedLicense(
                licenseKey: decision.LicenseKey!,
                licenseType: decision.LicenseType,
                expiresAtUtc: decision.ExpiresAtUtc,
                status: decision.ExpiresAtUtc.HasValue ? ValidationStatus.Valid : ValidationStatus.Unknown,
                message: decision.Message);
        }

        /// <summary>
        /// A blank email fails before any I/O. Otherwise the email is saved first, so it is kept
        /// even if the request then fails, and a trial is requested for this machine's code. A null
        /// response means the call failed, and the client's error text is passed on. The key is
        /// normalized the same way as in Activate. No license data is saved here.
        /// </summary>
        public async Task<TrialRequestDecision> RequestTrialAsync(string? email, CancellationToken cancellationToken)
        {
            var normalizedEmail = (email ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedEmail))
            {
                return new TrialRequestDecision { IsSuccess = false, Message = "email is required." };
            }

            SaveTrialEmail(normalizedEmail);
            var machineCode = _machineCodeProvider.GetMachineCode();
            var request = new TrialCreateRequest
            {
                MachineCode = machineCode,
                ProductCode = ProductCode,
                Email = normalizedEmail,
            };
            var (response, networkError) = await _apiClient.CreateTrialAsync(request, cancellationToken)
                .ConfigureAwait(false);
            if (response is null)
            {
                return new TrialRequestDecision { IsSuccess = false, Message = networkError ?? "Trial request failed." };
            }

            var licenseKey = (response.LicenseKey ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return new TrialRequestDecision { IsSuccess = false, Message = "Trial API returned empty license key." };
            }

            var expiresAtUtc = response.ExpiresAtUtc;
            // An unrecognized type string becomes null rather than failing the request.
            var licenseType = ParseLicenseType(response.LicenseType);
            var message = BuildTrialActivatedMessage(expiresAtUtc, response.Message);
            return new TrialRequestDecision
            {
                IsSuccess = true,
                Message = message,
                LicenseKey = licenseKey,
                LicenseType = licenseType,
                ExpiresAtUtc = expiresAtUtc,
            };
        }

        /// <summary>
        /// Passes the product code as the command name, so a sync reaches the server as a command
        /// run named after the product.
        /// </summary>
        public async Task<LicenseDecision> SyncWithServerAsync(CancellationToken cancellationToken)
        {
            return await ValidateForCommandAsync(ProductCode, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Without a stored key it denies at once with NoLocalLicense, with no network call and no
        /// save.
        /// </summary>
        public async Task<LicenseDecision> ValidateForCommandAsync(string commandName, CancellationToken cancellationToken = default)
        {
            var state = GetLocalState();
            if (state is null || string.IsNullOrWhiteSpace(state.LicenseKey))
            {
                return new LicenseDecision
                {
                    IsAllowed = false,
                    Status = ValidationStatus.NoLocalLicense,
                    Message = "No local license found. Run FastWindLicense to get machine code and activate a trial/commercial license.",
                };
            }

            // The machine code is read again on each validation, so the current machine's code is
            // sent rather than the one stored at activation.
            var machineCode = _machineCodeProvider.GetMachineCode();
            var request = new ValidationRequest
            {
                LicenseKey = state.LicenseKey,
                MachineCode = machineCode,
                ProductCode = ProductCode,
                PluginVersion = _pluginVersion,
                CommandName = commandName,
            };

            // Always validate against server; local results are never used as a bypass.
            var (response, networkError) = await _apiClient.ValidateAsync(request, cancellationToken).ConfigureAwait(false);
            // On a failed call the stored type, expiry and features are kept and echoed in the
            // decision, but access is denied. The NetworkError status, the local time and the
            // message are saved, so later reads of the state show the failure.
            if (response is null)
            {
                var now = DateTime.UtcNow;
                state.Status = ValidationStatus.NetworkError;
                state.LastValidationStatus = ValidationStatus.NetworkError;
                state.LastValidatedAtUtc = now;
                state.LastMessage = networkError ?? "License validation failed.";
                _store.Save(state);

                return new LicenseDecision
                {
                    IsAllowed = false,
                    Status = ValidationStatus.NetworkError,
                    Message = state.LastMessage,
                    LicenseType = state.LicenseType,
                    ExpiresAtUtc = state.ExpiresAtUtc,
                    Features = state.Features,
                };
            }

            // A missing or unrecognized status maps to InvalidResponse, which IsAllowed rejects. A
            // missing server time falls back to the local clock for LastValidatedAtUtc.
            var status = ParseStatus(response.Status);
            var serverTime = response.ServerTimeUtc ?? DateTime.UtcNow;
            var features = response.Features ?? new List<string>();
            var licenseType = ParseLicenseType(response.LicenseType);

            // Every field is overwritten from the response. LicenseType and ExpiresAtUtc become
            // null when the server omits them, and ServerBaseUrl records the server that answered.
            state.LicenseType = licenseType;
            state.ExpiresAtUtc = response.ExpiresAtUtc;
            state.MachineCode = machineCode;
            state.ServerBaseUrl = GetServerBaseUrl();
            state.Status = status;
            state.Features = features;
            state.LastValidationStatus = status;
            state.LastValidatedAtUtc = serverTime;
            // A non-blank server message takes precedence over the default text for the status.
            state.LastMessage = BuildDecisionMessage(status, response.Message);
            _store.Save(state);

            return new LicenseDecision
            {
                IsAllowed = IsAllowed(status, features),
                Status = status,
                Message = state.LastMessage,
                LicenseType = state.LicenseType,
                ExpiresAtUtc = state.ExpiresAtUtc,
                Features = state.Features,
            };
        }

        /// <summary>
        /// Shared by both activation paths. It keeps an existing TrialEmail, collapsing a
        /// whitespace-only one to empty. It clears features and LastValidatedAtUtc so data from an
        /// earlier key is not carried over to the new one. A null status becomes Unknown in both
        /// status fields, a blank message falls back to the saved-locally text, and the store's
        /// Save result is returned.
        /// </summary>
        private bool SaveActivatedLicense(
            string licenseKey,
            LicenseType? licenseType,
            DateTime? expiresAtUtc,
            ValidationStatus? status,
            string message)
        {
            var machineCode = _machineCodeProvider.GetMachineCode();
            var state = _store.Load() ?? new LicenseState();
            state.LicenseKey = licenseKey;
            state.MachineCode = machineCode;
            state.ServerBaseUrl = GetServerBaseUrl();
            if (string.IsNullOrWhiteSpace(state.TrialEmail))
            {
                state.TrialEmail = string.Empty;
            }

            state.LicenseType = licenseType;
            state.ExpiresAtUtc = expiresAtUtc;
            state.Status = status ?? ValidationStatus.Unknown;
            state.Features = new List<string>();
            state.LastValidationStatus = status ?? ValidationStatus.Unknown;
            state.LastValidatedAtUtc = null;
            state.LastMessage = string.IsNullOrWhiteSpace(message)
                ? "License key saved locally. It will be validated online on next FastWind run."
                : message;

            return _store.Save(state);
        }

        /// <summary>
        /// Access requires Valid status. After that, an empty feature list means no restriction,
        /// while a non-empty list must contain the product code, compared case-insensitively. For
        /// example, Valid with [] is allowed, Valid with ["OtherFeature"] is denied, and Expired is
        /// denied whatever the features are.
        /// </summary>
        private static bool IsAllowed(ValidationStatus status, IReadOnlyCollection<string> features)
        {
            if (status != ValidationStatus.Valid)
            {
                return false;
            }

            if (features.Count == 0)
            {
                return true;
            }

            foreach (var feature in features)
            {
                if (string.Equals(feature, ProductCode, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Ignores case and surrounding spaces, so " Valid " maps to Valid. Anything else,
        /// including null, becomes InvalidResponse, and Unknown, NetworkError and NoLocalLicense
        /// are never produced here.
        /// </summary>
        private static ValidationStatus ParseStatus(string? status)
        {
            var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
            return normalized switch
            {
                "valid" => ValidationStatus.Valid,
                "expired" => ValidationStatus.Expired,
                "revoked" => ValidationStatus.Revoked,
                "machine_mismatch" => ValidationStatus.MachineMismatch,
                "not_found" => ValidationStatus.NotFound,
                _ => ValidationStatus.InvalidResponse,
            };
        }

        /// <summary>
        /// Missing or unknown types give null, so the stored type reads as unknown instead of the
        /// call failing.
        /// </summary>
        private static LicenseType? ParseLicenseType(string? licenseType)
        {
            var normalized = (licenseType ?? string.Empty).Trim().ToLowerInvariant();
            return normalized switch
            {
                "trial" => LicenseType.Trial,
                "commercial" => LicenseType.Commercial,
                _ => null,
            };
        }

        /// <summary>
        /// A non-blank server message is returned as it is; otherwise each status has a fixed text.
        /// </summary>
        private static string BuildDecisionMessage(ValidationStatus status, string? serverMessage)
        {
            if (!string.IsNullOrWhiteSpace(serverMessage))
            {
                return serverMessage!;
            }

            return status switch
            {
                ValidationStatus.Valid => "License is valid.",
                ValidationStatus.Expired => "License has expired.",
                ValidationStatus.Revoked => "License has been revoked.",
                ValidationStatus.MachineMismatch => "License does not match this machine code.",
                ValidationStatus.NotFound => "License was not found.",
                ValidationStatus.InvalidResponse => "License server returned an invalid status.",
                ValidationStatus.NetworkError => "Unable to reach license server. Internet connection is required before each FastWind run.",
                ValidationStatus.NoLocalLicense => "No local license found.",
                _ => "License validation failed.",
            };
        }

        /// <summary>
        /// An expiry takes precedence over the server message. With an expiry the summary is used,
        /// without one the server message is used if it is non-blank, and with neither the summary
        /// is built with no date.
        /// </summary>
        private static string BuildTrialActivatedMessage(DateTime? expiresAtUtc, string? serverMessage)
        {
            if (expiresAtUtc.HasValue)
            {
                return UiText.TrialActivatedSummary(expiresAtUtc);
            }

            if (!string.IsNullOrWhiteSpace(serverMessage))
            {
                return serverMessage!;
            }

            return UiText.TrialActivatedSummary(expiresAtUtc);
        }

        /// <summary>
        /// A null value prints as "-". ToUniversalTime shifts a value whose Kind is Unspecified as
        /// if it were local time.
        /// </summary>
        private static string FormatUtcMinute(DateTime? value)
        {
            if (!value.HasValue)
            {
                return "-";
            }

            // Show minute precision only.
            return value.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm");
        }
    }
}
