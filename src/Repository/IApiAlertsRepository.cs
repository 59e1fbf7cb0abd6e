/*
 * Internal storage contract for alerts, covering insert, expiry, bulk deletion before a cutoff
 * time, filtered paged reads, and per-viewer read and dismiss changes. Single-alert operations
 * return a bool, and bulk operations return an int count.
 */
using Jalvavik.Api.Alerts.Entity;

namespace Jalvavik.Api.Alerts.Repository;

internal interface IApiAlertsRepository {
    Task<bool> InsertAsync(AlertEntity alert);
    Task<bool> ExpireAsync(string alertId);
    Task<int> DeleteExpiredBeforeAsync(DateTime cutoff);

    /// <summary>
    /// GetAsync and CountAsync take the same filter type, so a page and its total can describe one
    /// result set.
    /// </summary>
    Task<IList<AlertEntity>> GetAsync(AlertQueryFilter filter, int begin, int count);
    Task<int> CountAsync(AlertQueryFilter filter);

    /// <summary>
    /// The viewer filter limits the change to alerts that viewer can see.
    /// </summary>
    Task<bool> MarkReadAsync(string alertId, AlertQueryFilter viewer);
    Task<int> MarkAllReadAsync(AlertQueryFilter filter);
    Task<bool> DismissAsync(string alertId, AlertQueryFilter viewer);
}
