/*
 * Holds the outcome of a license activation or email check, plus the JSON shapes sent to and
 * received from the licensing server. The internal request and response types pin their snake_case
 * wire names with JsonPropertyName, so System.Text.Json maps them whatever naming policy the
 * serializer uses. ActivationResult is the only public type.
 */
using System.Text.Json.Serialization;

namespace VelvaNor.Common;

/// <summary>
/// Reachable starts true, so a result that never sets it counts as a real answer from the server.
/// </summary>
public class ActivationResult
{
    public bool Success { get; set; }
    public bool IsActivated { get; set; }
    /// <summary>False when the licensing server could not be reached / returned
    /// an error (a "couldn't check" result, not a definitive "this key is bad").</summary>
    public bool Reachable { get; set; } = true;
    public string Message { get; set; } = "";
    public string? Token { get; set; }
    public string? MachineId { get; set; }
    public string? LicenseKey { get; set; }
    public string? ActivationDate { get; set; }
    public int? RemainingActivations { get; set; }
}

/// <summary>
/// Body of an email lookup, identifying the buyer and this machine.
/// </summary>
internal class EmailCheckRequest
{
    [JsonPropertyName("email")]      public string Email { get; set; } = "";
    [JsonPropertyName("machine_id")] public string MachineId { get; set; } = "";
}

/// <summary>
/// Every field except Success is nullable, so keys missing from the server's JSON come back as
/// null.
/// </summary>
internal class EmailCheckResponse
{
    [JsonPropertyName("success")]              public bool Success { get; set; }
    [JsonPropertyName("message")]              public string? Message { get; set; }
    [JsonPropertyName("license_key")]          public string? LicenseKey { get; set; }
    [JsonPropertyName("remaining_activations")]public int? RemainingActivations { get; set; }
    [JsonPropertyName("activation_date")]      public string? ActivationDate { get; set; }
}

/// <summary>
/// Sends the email, key and machine id together.
/// </summary>
internal class ActivationRequest
{
    [JsonPropertyName("email")]       public string Email { get; set; } = "";
    [JsonPropertyName("license_key")] public string LicenseKey { get; set; } = "";
    [JsonPropertyName("machine_id")]  public string MachineId { get; set; } = "";
}

internal class ActivationResponse
{
    [JsonPropertyName("success")]         public bool Success { get; set; }
    [JsonPropertyName("is_activated")]    public bool IsActivated { get; set; }
    [JsonPropertyName("message")]         public string? Message { get; set; }
    [JsonPropertyName("activation_date")] public string? ActivationDate { get; set; }
    [JsonPropertyName("token")]           public string? Token { get; set; }
}
