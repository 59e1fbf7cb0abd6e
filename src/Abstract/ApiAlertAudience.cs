/*
 * Alert target scope, serialized by System.Text.Json as member names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace Jalvavik.Api.Alerts.Abstract;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ApiAlertAudience {
    Project,
    Workspace,
    Account
}
