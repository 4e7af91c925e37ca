/*
 * Defines the JSON shapes for a licence activation exchange with snake_case wire names fixed by
 * JsonPropertyName. ActivationCodeRequest and ActivationRequest are sent, EmailCheckResponse and
 * ActivationResponse are read back, and ActivationResult is the public type that carries an
 * outcome with its reachability and message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvaNor.Common;

public class ActivationResult
{
    public bool Success { get; set; }
    public bool IsActivated { get; set; }
    /// <summary>
    /// These strings have no initializer, so they stay null until assigned, unlike Message below.
    /// </summary>
    public string Token { get; set; }
    public string MachineId { get; set; }
    public string LicenseKey { get; set; }
    public string ActivationDate { get; set; }
    /// <summary>
    /// Nullable, so an unknown count stays distinct from zero remaining.
    /// </summary>
    public int? RemainingActivations { get; set; }

    // Why a check failed and what to do about it.
    // Defaults (Reachable = true, empty Message) keep old construction sites
    // correct; every new failure path passes the specific code and text.
    public bool Reachable { get; set; } = true;
    public string Message { get; set; } = "";
}

internal class ActivationCodeRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";
    [JsonPropertyName("machine_id")]
    public string MachineId { get; set; } = "";
    /// <summary>
    /// WhenWritingNull drops the code field from the JSON entirely while it is null, so one request
    /// shape serves both the first step and the step with a code.
    /// </summary>
    [JsonPropertyName("code")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Code { get; set; }
}

internal class EmailCheckResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; }
    /// <summary>
    /// A missing field deserializes to null rather than 0.
    /// </summary>
    [JsonPropertyName("remaining_activations")]
    public int? RemainingActivations { get; set; }
    [JsonPropertyName("activation_date")]
    public string ActivationDate { get; set; }
}

internal class ActivationRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";
    [JsonPropertyName("license_key")]
    public string LicenseKey { get; set; } = "";
    [JsonPropertyName("machine_id")]
    public string MachineId { get; set; } = "";
}

internal class ActivationResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }
    [JsonPropertyName("is_activated")]
    public bool IsActivated { get; set; }
    [JsonPropertyName("message")]
    public string Message { get; set; }
    [JsonPropertyName("activation_date")]
    public string ActivationDate { get; set; }
    [JsonPropertyName("token")]
    public string Token { get; set; }
}
