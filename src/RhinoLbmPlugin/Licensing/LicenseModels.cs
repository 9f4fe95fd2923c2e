/*
 * Defines the JSON shapes sent to and received from the license server, the record kept in the
 * local license file, and the decision types LicenseGate returns to its callers. JsonPropertyName
 * attributes fix the camelCase wire names, so renaming a C# property leaves the stored file and
 * request format unchanged, while editing an attribute changes them. Status and license type come
 * from the server as free strings and are turned into enums by LicenseGate, and the local state
 * holds them as enums.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RhinoLbmPlugin.Licensing
{
    /// <summary>
    /// Non-nullable strings default to empty and Features to an empty list, so a new state has no
    /// key and Unknown status. LicenseGate treats a blank LicenseKey as having no license.
    /// </summary>
    public sealed class LicenseState
    {
        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("machineCode")]
        public string MachineCode { get; set; } = string.Empty;

        [JsonPropertyName("serverBaseUrl")]
        public string ServerBaseUrl { get; set; } = string.Empty;

        [JsonPropertyName("trialEmail")]
        public string TrialEmail { get; set; } = string.Empty;

        [JsonPropertyName("licenseType")]
        public LicenseType? LicenseType { get; set; }

        [JsonPropertyName("expiresAtUtc")]
        public DateTime? ExpiresAtUtc { get; set; }

        /// <summary>
        /// Status is the current verdict and LastValidationStatus the result of the latest attempt.
        /// LicenseGate writes the same value to both on every path.
        /// </summary>
        [JsonPropertyName("status")]
        public ValidationStatus Status { get; set; } = ValidationStatus.Unknown;

        [JsonPropertyName("lastValidationStatus")]
        public ValidationStatus LastValidationStatus { get; set; } = ValidationStatus.Unknown;

        /// <summary>
        /// Null until a server reply or a network failure is recorded, and reset to null when a new
        /// key is activated.
        /// </summary>
        [JsonPropertyName("lastValidatedAtUtc")]
        public DateTime? LastValidatedAtUtc { get; set; }

        [JsonPropertyName("lastMessage")]
        public string? LastMessage { get; set; }

        /// <summary>
        /// Once the status is Valid, an empty list means the license has no feature restriction.
        /// </summary>
        [JsonPropertyName("features")]
        public List<string> Features { get; set; } = new List<string>();
    }

    /// <summary>
    /// Sent for each validation. CommandName tells the server which command triggered the check.
    /// </summary>
    public sealed class ValidationRequest
    {
        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("machineCode")]
        public string MachineCode { get; set; } = string.Empty;

        [JsonPropertyName("productCode")]
        public string ProductCode { get; set; } = string.Empty;

        [JsonPropertyName("pluginVersion")]
        public string PluginVersion { get; set; } = string.Empty;

        [JsonPropertyName("commandName")]
        public string CommandName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Every field may be missing. LicenseGate supplies defaults for a null status, null features
    /// or a null server time.
    /// </summary>
    public sealed class ValidationResponse
    {
        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("licenseType")]
        public string? LicenseType { get; set; }

        [JsonPropertyName("expiresAtUtc")]
        public DateTime? ExpiresAtUtc { get; set; }

        [JsonPropertyName("features")]
        public List<string>? Features { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("serverTimeUtc")]
        public DateTime? ServerTimeUtc { get; set; }
    }

    public sealed class TrialCreateRequest
    {
        [JsonPropertyName("machineCode")]
        public string MachineCode { get; set; } = string.Empty;

        [JsonPropertyName("productCode")]
        public string ProductCode { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;
    }

    /// <summary>
    /// A blank LicenseKey is treated as a failed trial even when the call itself succeeded.
    /// </summary>
    public sealed class TrialCreateResponse
    {
        [JsonPropertyName("licenseKey")]
        public string? LicenseKey { get; set; }

        [JsonPropertyName("licenseType")]
        public string? LicenseType { get; set; }

        [JsonPropertyName("expiresAtUtc")]
        public DateTime? ExpiresAtUtc { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// Unknown is 0, so it is the default for an unset value. Valid through NotFound come from
    /// server strings; InvalidResponse, NetworkError and NoLocalLicense are produced locally.
    /// </summary>
    public enum ValidationStatus
    {
        Unknown = 0,
        Valid,
        Expired,
        Revoked,
        MachineMismatch,
        NotFound,
        InvalidResponse,
        NetworkError,
        NoLocalLicense,
    }

    /// <summary>
    /// There is no unknown member; an unknown type is a null LicenseType?.
    /// </summary>
    public enum LicenseType
    {
        Trial,
        Commercial,
    }

    /// <summary>
    /// IsAllowed decides whether the command runs. The other fields describe the license for
    /// messages.
    /// </summary>
    public sealed class LicenseDecision
    {
        public bool IsAllowed { get; set; }

        public ValidationStatus Status { get; set; }

        public string Message { get; set; } = string.Empty;

        public LicenseType? LicenseType { get; set; }

        public DateTime? ExpiresAtUtc { get; set; }

        public List<string> Features { get; set; } = new List<string>();
    }

    /// <summary>
    /// ActivateFromTrial requires IsSuccess and a non-blank LicenseKey.
    /// </summary>
    public sealed class TrialRequestDecision
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; } = string.Empty;

        public string? LicenseKey { get; set; }

        public LicenseType? LicenseType { get; set; }

        public DateTime? ExpiresAtUtc { get; set; }
    }
}
