/*
 * Contract for types that expose a single alerts permission string.
 */
namespace Jalvavik.Api.Alerts.Abstract;

public interface IHasAlertsPermissions {
    string Alerts { get; }
}
