/*
 * Public alerts API covering publishing, retraction, purging of expired alerts and viewer-scoped
 * reading. Publishing works at three audience levels, and every level requires a project id.
 * Reading calls list, count unread, mark read, mark all read and dismiss. Each method returns an
 * API response wrapper, not raw entities.
 */
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Dto;

namespace Jalvavik.Api.Alerts.Services;

public interface IApiAlertsService {
    Task<IApiResponse<AlertResponse>> PublishToProjectAsync(string projectId, AlertContent content);
    Task<IApiResponse<AlertResponse>> PublishToWorkspaceAsync(string projectId, string workspaceId, AlertContent content);
    /// <summary>
    /// workspaceId defaults to null, so callers may publish an account alert without naming a
    /// workspace.
    /// </summary>
    Task<IApiResponse<AlertResponse>> PublishToAccountAsync(string projectId, string accountId, AlertContent content, string workspaceId = null);

    Task<IApiResponseMessage> RetractAlertAsync(string alertId);
    Task<IApiResponse<PurgeAlertsResponse>> PurgeExpiredAlertsAsync();

    /// <summary>
    /// begin and count select the page, while unreadOnly and severity narrow the viewer's alerts.
    /// </summary>
    Task<IApiPagedListResponse<AlertResponse>> GetAlertsAsync(AlertViewer viewer, bool unreadOnly,
        ApiAlertSeverity? severity, int begin, int count);
    Task<IApiResponse<UnreadAlertsCountResponse>> GetUnreadCountAsync(AlertViewer viewer);
    Task<IApiResponseMessage> MarkReadAsync(AlertViewer viewer, string alertId);
    Task<IApiResponseMessage> MarkAllReadAsync(AlertViewer viewer);
    Task<IApiResponseMessage> DismissAsync(AlertViewer viewer, string alertId);
}
