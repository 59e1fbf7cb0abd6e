using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Dto;
using Jalvavik.Api.Alerts.Services;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Filter;
using Jalvavik.Core.Extensions;

namespace Jalvavik.Api.Alerts.Controllers
{
    /// <summary>
    /// Alerts management controller.
    /// </summary>
/// <response code="400">Bad request.</response>
/// <response code="401">Invalid authentication token or authentication token is missing.</response>
/// <response code="403">Authentication token does not have access permission.</response>
/// <response code="404">Specified entity or entities are not found.</response>
    [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [UnitOfWork<IDbTransaction>(dbKey: ApiAlertsConsts.UnitOfWorkName)]
    public class ApiAlertsController : BaseTokenProtectedController
    {
        /// <summary>
        /// Permission identifier that authorizes all alerts actions.
        /// </summary>
        private const string PermAlerts = "Alerts";

        /// <summary>
        /// Every action runs inside the keyed unit of work declared on the class, so service calls
        /// share one transaction per request.
        /// </summary>
        private readonly IApiAlertsService _apiAlertsService;

        /// <summary>
        /// Instantiates <see cref="ApiAlertsController"/> instance.
        /// </summary>
        /// <param name="apiAlertsService">Alerts service instance.</param>
        public ApiAlertsController(IApiAlertsService apiAlertsService)
        {
            _apiAlertsService = apiAlertsService;
        }

        /// <summary>
        /// Gets the alerts visible to the current viewer. The viewer is always an authenticated
        /// account; workspace tokens additionally include the workspace's alerts. The viewer can
        /// consult the project's alert, any of their linked workspaces' alerts (all or a specific
        /// one), and their own account's alerts. Read state is exclusive to the sender's account.
        /// </summary>
        /// <param name="workspaceId">Optional workspace id. When omitted, all visible alerts are returned.</param>
        /// <param name="unreadOnly">True to return only unread alerts, false to return all.</param>
        /// <param name="severity">Optional severity filter. When omitted, all severities are returned.</param>
        /// <param name="begin">First alert position index.</param>
        /// <param name="count">Number of alerts to return.</param>
        /// <returns>Alerts.</returns>
        /// <response code="200">Alerts are returned.</response>
        [HttpGet("list")]
        [ProducesResponseType(typeof(IApiPagedListResponse<AlertResponse>), StatusCodes.Status200OK)]
        [ApiRequiredPermission(PermAlerts)]
        public async Task<IActionResult> GetAlerts([FromQuery(Name = "workspaceId")] string? workspaceId,
            [FromQuery(Name = "unreadOnly")] bool unreadOnly = false,
            [FromQuery(Name = "severity")] ApiAlertSeverity? severity = null,
            [FromQuery(Name = "begin")] int begin = 0,
            [FromQuery(Name = "count")] int count = 20)
        {
            // begin and count are passed through unchecked; any bounds on them are applied by the
            // service.
            return (await _apiAlertsService.GetAlertsAsync(GetViewer(workspaceId), unreadOnly, severity, begin, count))
                .AsActionResult();
        }

        /// <summary>
        /// Gets the number of unread alerts visible to the current viewer. It is not a pagination
        /// counter: it spans the whole matching set. Read state is exclusive to the sender's account.
        /// </summary>
        /// <param name="workspaceId">Optional workspace id. When omitted, all visible alerts are counted.</param>
        /// <returns>Unread alerts count.</returns>
        /// <response code="200">Unread alerts count is returned.</response>
        [HttpGet("unreadCount")]
        [ProducesResponseType(typeof(IApiResponse<UnreadAlertsCountResponse>), StatusCodes.Status200OK)]
        [ApiRequiredPermission(PermAlerts)]
        public async Task<IActionResult> GetUnreadCount([FromQuery(Name = "workspaceId")] string? workspaceId)
        {
            // Counts the whole matching set regardless of paging, so it is computed independently
            // from the list query.
            return (await _apiAlertsService.GetUnreadCountAsync(GetViewer(workspaceId))).AsActionResult();
        }

        /// <summary>
        /// Marks a visible alert as read for the account.
        /// </summary>
        /// <param name="alertId">Visible alert id.</param>
        /// <returns>Read state update status.</returns>
        /// <response code="200">Read state update status.</response>
        [HttpPatch("markRead")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequiredPermission(PermAlerts)]
        public async Task<IActionResult> MarkRead([FromQuery(Name = "alertId")] string? alertId)
        {
            // Rejects a missing or malformed id with a bad request before any database access; the
            // null-forgiving operator below relies on this check.
            RequireUuid(alertId, "alertId");

            // No workspace is passed, so visibility for a single alert is decided from the
            // account's whole set of linked workspaces.
            return (await _apiAlertsService.MarkReadAsync(GetViewer(), alertId!)).AsActionResult();
        }

        /// <summary>
        /// Marks all visible alerts as read for the account, optionally restricted to a single
        /// consulted workspace.
        /// </summary>
        /// <param name="workspaceId">Optional workspace id. When omitted, all visible alerts are marked.</param>
        /// <returns>Read state update status.</returns>
        /// <response code="200">Read state update status.</response>
        [HttpPatch("markAllRead")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequiredPermission(PermAlerts)]
        public async Task<IActionResult> MarkAllRead([FromQuery(Name = "workspaceId")] string? workspaceId)
        {
            // With no workspace id every visible alert is marked; with one, only that workspace's
            // scope is affected.
            return (await _apiAlertsService.MarkAllReadAsync(GetViewer(workspaceId))).AsActionResult();
        }

        /// <summary>
        /// Dismisses a visible alert for the account, hiding it from the viewer's listings.
        /// </summary>
        /// <param name="alertId">Visible alert id.</param>
        /// <returns>Dismiss status.</returns>
        /// <response code="200">Dismiss status.</response>
        [HttpDelete("dismiss")]
        [ProducesResponseType(typeof(IApiResponseMessage), StatusCodes.Status200OK)]
        [ApiRequiredPermission(PermAlerts)]
        public async Task<IActionResult> Dismiss([FromQuery(Name = "alertId")] string? alertId)
        {
            // Same id check as MarkRead; dismissing only records state for this account, other
            // viewers still see the alert.
            RequireUuid(alertId, "alertId");

            return (await _apiAlertsService.DismissAsync(GetViewer(), alertId!)).AsActionResult();
        }

        /// <summary>
        /// An empty or null workspace id means no restriction, not an error. Linked workspaces are
        /// copied into a list so the viewer is detached from the token metadata.
        /// </summary>
        private AlertViewer GetViewer(string? workspaceId = null)
        {
            string? consultedWorkspaceId = null;

            if (!string.IsNullOrEmpty(workspaceId))
            {
                // Format is checked before the link check, so a malformed id yields a bad request
                // rather than a not found.
                RequireUuid(workspaceId, "workspaceId");

                // The consulted workspace must be one the account actively links to, if not just say the
                // requested resource wasn't found so the workspace doesn't leak
                MetaData.ValidateWorkspaceLink(workspaceId);
                consultedWorkspaceId = workspaceId;
            }

            return new AlertViewer
            {
                ProjectId = MetaData.ProjectId,
                AccountId = MetaData.AccountId,
                LinkedWorkspaceIds = MetaData.LinkedWorkspaces.Select(w => w.WorkspaceId).ToList(),
                WorkspaceId = consultedWorkspaceId
            };
        }

        /// <summary>
        /// Validates that a value is a well formed uuid.
        /// </summary>
        /// <param name="value">Value to validate.</param>
        /// <param name="name">Parameter name, used in the error message.</param>
        /// <exception cref="ApiBadRequestException"></exception>
        private static void RequireUuid(string? value, string name)
        {
            // A null value is expected to fail this check as well, which the callers depend on
            // before using the non-null operator.
            if (!value.IsValidUUID())
            {
                throw new ApiBadRequestException($"{name} must be a valid UUID");
            }
        }

    }
}
