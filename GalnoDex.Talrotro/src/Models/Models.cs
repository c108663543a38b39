/*
 * Data shapes exchanged as JSON, each property mapped to a camelCase name. Classes marked
 * TsInterface are also emitted by Reinforced.Typings as TypeScript interfaces. The BSSO token
 * types and TerminalConnectGraphQlErrorResponse carry no such attribute. Requests carry a query,
 * an optional service choice or a subscription ID. Responses and events carry data or an
 * ErrorResponseInformation.
 */
using System.Text.Json.Serialization;
using Reinforced.Typings.Attributes;

namespace GalnoDex.Talrotro.Models;

[TsInterface(AutoI = false)]
class AdapterConnectionRequest
{
    [JsonPropertyName("version")]
    public string Version { get; set; }
}

[TsInterface(AutoI = false)]
class AdapterResponse
{
    [JsonPropertyName("data")]
    public string Data { get; set; }

    [JsonPropertyName("error")]
    public ErrorResponseInformation Error { get; set; }

    [JsonPropertyName("success")]
    public bool Success { get; set; }
}

/// <summary>
/// Inherits the error fields because the bssoToken query returns either a token or an error object
/// in the same place; GetBssoToken checks ErrorCategory before reading AccessToken.
/// </summary>
class BssoTokenResponseData : TerminalConnectGraphQlErrorResponse
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; }
}

class BssoTokenResponse
{
    /// <summary>
    /// Marked required, so object initializers must set it, and System.Text.Json rejects a payload
    /// without bssoToken when deserializing.
    /// </summary>
    [JsonPropertyName("bssoToken")]
    public required BssoTokenResponseData BssoToken { get; set; }
}

[TsInterface(AutoI = false)]
class CancelSubscriptionRequest
{
    [JsonPropertyName("service")]
    public TerminalConnectService? Service { get; set; }

    [JsonPropertyName("subscriptionId")]
    public string SubscriptionId { get; set; }
}

[TsInterface(AutoI = false)]
class ConnectRequest
{
    [JsonPropertyName("apiKey")]
    public string ApiKey { get; set; }
}

[TsInterface(AutoI = false)]
class CreateSubscriptionRequest
{
    [JsonPropertyName("query")]
    public string Query { get; set; }

    [JsonPropertyName("service")]
    public TerminalConnectService? Service { get; set; }
}

[TsInterface(AutoI = false)]
class CreateSubscriptionResponse
{
    [JsonPropertyName("subscriptionId")]
    public required string SubscriptionId { get; set; }
}

[TsInterface(AutoI = false)]
class ErrorResponseInformation
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("stackTrace")]
    public string StackTrace { get; set; }
}

[TsInterface(AutoI = false)]
class ExecuteRequestRequest
{
    [JsonPropertyName("query")]
    public string Query { get; set; }

    [JsonPropertyName("service")]
    public TerminalConnectService? Service { get; set; }
}

[TsInterface(AutoI = false)]
class LogMessageRequest
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("level")]
    public LogLevel Level { get; set; }
}

[TsInterface(AutoI = false)]
class SubscriptionEventRequest
{
    /// <summary>
    /// Holds the event payload already serialized to a JSON string by HandleSubscriptionEvent;
    /// Error is set instead when the event carried GraphQL errors.
    /// </summary>
    [JsonPropertyName("data")]
    public string Data { get; set; }

    [JsonPropertyName("error")]
    public ErrorResponseInformation Error { get; set; }

    [JsonPropertyName("subscriptionId")]
    public string SubscriptionId { get; set; }
}

class TerminalConnectGraphQlErrorResponse
{
    [JsonPropertyName("errorCategory")]
    public string ErrorCategory { get; set; }

    [JsonPropertyName("errorMessage")]
    public string ErrorMessage { get; set; }
}
