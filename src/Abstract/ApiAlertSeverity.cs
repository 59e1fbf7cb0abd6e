/*
 * Alert severity levels, read and written in JSON as member names.
 */
using System.Text.Json.Serialization;

namespace Jalvavik.Api.Alerts.Abstract;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ApiAlertSeverity {
    Info,
    Warning,
    Critical
}
