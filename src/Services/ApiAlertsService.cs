/*
 * Validates, builds and stores alerts for three audiences, and maps results into API responses
 * through the repository and the type mapper. Each publish method fixes the audience and calls
 * PublishAsync, which validates ids and content, fills in defaults and inserts the alert.
 * Read-side methods convert an AlertViewer with ToFilter and leave visibility to the repository,
 * while mark and dismiss return NotFound when no visible alert matches. Retraction shortens
 * expiry, and purging deletes alerts that expired longer ago than the retention period.
 */
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Dto;
using Jalvavik.Api.Alerts.Entity;
using Jalvavik.Api.Alerts.Repository;
using Jalvavik.Api.Core.Enums;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Core.Extensions;
using Jalvavik.Core.Mapper;
using System.Text.Json;

namespace Jalvavik.Api.Alerts.Services
{
    internal sealed class ApiAlertsService : IApiAlertsService
    {
        private readonly IApiAlertsRepository _apiAlertsRepository;
        private readonly ITypeMapper _mapper;

        public ApiAlertsService(IApiAlertsRepository apiAlertsRepository, ITypeMapper mapper)
        {
            _apiAlertsRepository = apiAlertsRepository;
            _mapper = mapper;
        }

        /// <summary>
        /// A project alert carries neither a workspace id nor an account id.
        /// </summary>
        public Task<IApiResponse<AlertResponse>> PublishToProjectAsync(string projectId, AlertContent content)
            => PublishAsync(projectId, ApiAlertAudience.Project, workspaceId: null, accountId: null, content);

        public Task<IApiResponse<AlertResponse>> PublishToWorkspaceAsync(string projectId, string workspaceId, AlertContent content)
            => PublishAsync(projectId, ApiAlertAudience.Workspace, workspaceId, accountId: null, content);

        /// <summary>
        /// An account alert may also name a workspace, and Validate checks that id only when it is
        /// present.
        /// </summary>
        public Task<IApiResponse<AlertResponse>> PublishToAccountAsync(string projectId, string accountId, AlertContent content, string? workspaceId = null)
            => PublishAsync(projectId, ApiAlertAudience.Account, workspaceId, accountId, content);

        /// <summary>
        /// Only the id format is checked, and ExpireAsync matches by Id alone, without project or
        /// viewer.
        /// </summary>
        public async Task<IApiResponseMessage> RetractAlertAsync(string alertId)
        {
            if (!alertId.IsValidUUID())
            {
                return ApiResponseFactory.Create(ResponseErrorCode.ValidationError, "AlertId must be a valid UUID");
            }

            // NotFound means no Alert row has this id; an alert that has expired but not yet been
            // purged still succeeds.
            return await _apiAlertsRepository.ExpireAsync(alertId)
                ? ApiResponseFactory.Create(ResponseErrorCode.None)
                : ApiResponseFactory.Create(ResponseErrorCode.NotFound, "Alert not found");
        }

        public async Task<IApiResponse<PurgeAlertsResponse>> PurgeExpiredAlertsAsync()
        {
            // With a retention of 30 days, for example, an alert that expired 31 days ago is
            // deleted and one that expired 29 days ago is kept.
            DateTime cutoff = DateTime.UtcNow.AddDays(-ApiAlertsConsts.ExpiredRetentionDays);
            int deleted = await _apiAlertsRepository.DeleteExpiredBeforeAsync(cutoff);
            return ApiResponseFactory.Create(ResponseErrorCode.None, new PurgeAlertsResponse { DeletedCount = deleted });
        }

        private async Task<IApiResponse<AlertResponse>> PublishAsync(string projectId, ApiAlertAudience audience, string? workspaceId, string? accountId, AlertContent content)
        {
            // Validation runs before any id or timestamp is generated.
            string? error = Validate(projectId, audience, workspaceId, accountId, content);
            if (error != null) return ApiResponseFactory.Create<AlertResponse>(ResponseErrorCode.ValidationError, error);

            // One timestamp fills CreatedAt, UpdatedAt and the default expiry, so a default alert
            // expires exactly DefaultTtlDays after creation.
            var now = DateTime.UtcNow;

            var alert = new AlertEntity
            {
                Id = Guid.NewGuid().ToString(),
                ProjectId = projectId,
                Audience = audience.ToString(),
                WorkspaceId = workspaceId,
                AccountId = accountId,
                Severity = content.Severity.ToString(),
                Category = content.Category,
                Title = content.Title,
                Message = content.Message,
                Payload = content.Payload,
                ExpiresAt = content.ExpiresAt ?? now.AddDays(ApiAlertsConsts.DefaultTtlDays),
                CreatedAt = now,
                UpdatedAt = now
            };

            // A false result means no row was inserted.
            if (!await _apiAlertsRepository.InsertAsync(alert)) return ApiResponseFactory.Create<AlertResponse>(ResponseErrorCode.UnknownError, "Failed to publish alert");

            // The response is mapped from the entity just built, not read back from the database.
            var alertResponse = _mapper.MapFromModel<AlertResponse, AlertEntity>(alert);

            return ApiResponseFactory.Create<AlertResponse>(ResponseErrorCode.None, alertResponse);
        }

        public async Task<IApiPagedListResponse<AlertResponse>> GetAlertsAsync(AlertViewer viewer, bool unreadOnly, ApiAlertSeverity? severity, int begin, int count)
        {
            // Negative offsets become 0 and count is forced into the range 1 to MaxPageSize, so a
            // count of 0 becomes 1.
            begin = Math.Max(begin, 0);
            count = Math.Clamp(count, 1, ApiAlertsConsts.MaxPageSize);

            AlertQueryFilter filter = ToFilter(viewer);
            filter.UnreadOnly = unreadOnly;
            // A null severity leaves Severity null, which adds no condition.
            filter.Severity = severity?.ToString();

            // The total and the page come from separate queries built from the same filter.
            int totalCount = await _apiAlertsRepository.CountAsync(filter);
            var data = (await _apiAlertsRepository.GetAsync(filter, begin, count))
                .Select(a => _mapper.MapFromModel<AlertResponse, AlertEntity>(a))
                .ToList();

            return ApiResponseFactory.CreatePagedListResponse(ResponseErrorCode.None, data, totalCount, begin, count);
        }

        public async Task<IApiResponse<UnreadAlertsCountResponse>> GetUnreadCountAsync(AlertViewer viewer)
        {
            AlertQueryFilter filter = ToFilter(viewer);
            // Counts unread, undismissed, unexpired alerts visible to the viewer, within the
            // viewer's WorkspaceId view if one is set.
            filter.UnreadOnly = true;
            int count = await _apiAlertsRepository.CountAsync(filter);

            return ApiResponseFactory.Create(ResponseErrorCode.None, new UnreadAlertsCountResponse { UnreadCount = count });
        }

        public async Task<IApiResponseMessage> MarkReadAsync(AlertViewer viewer, string alertId)
        {
            return await _apiAlertsRepository.MarkReadAsync(alertId, ToFilter(viewer))
                ? ApiResponseFactory.Create(ResponseErrorCode.None)
                : ApiResponseFactory.Create(ResponseErrorCode.NotFound, "Alert not found");
        }

        public async Task<IApiResponseMessage> MarkAllReadAsync(AlertViewer viewer)
        {
            // The number of alerts marked is discarded, and the call succeeds even when nothing
            // was unread.
            await _apiAlertsRepository.MarkAllReadAsync(ToFilter(viewer));
            return ApiResponseFactory.Create(ResponseErrorCode.None);
        }

        public async Task<IApiResponseMessage> DismissAsync(AlertViewer viewer, string alertId)
        {
            return await _apiAlertsRepository.DismissAsync(alertId, ToFilter(viewer))
                ? ApiResponseFactory.Create(ResponseErrorCode.None)
                : ApiResponseFactory.Create(ResponseErrorCode.NotFound, "Alert not found");
        }

        /// <summary>
        /// WorkspaceId is copied here, but the single-alert read and dismiss checks rebuild the
        /// filter without it.
        /// </summary>
        private static AlertQueryFilter ToFilter(AlertViewer viewer) => new AlertQueryFilter
        {
            ProjectId = viewer.ProjectId,
            AccountId = viewer.AccountId,
            LinkedWorkspaceIds = viewer.LinkedWorkspaceIds,
            WorkspaceId = viewer.WorkspaceId
        };

        private static string? Validate(string projectId, ApiAlertAudience audience, string? workspaceId, string? accountId, AlertContent content)
        {
            // ProjectId is checked first, so its error takes precedence over any other.
            if (!projectId.IsValidUUID()) return "ProjectId must be a valid UUID";

            switch (audience)
            {
                // Guarded cases are tried from top to bottom, so a valid account alert falls
                // through to the bare labels and breaks; an unlisted value, such as a number cast
                // to ApiAlertAudience, reaches default.
                case ApiAlertAudience.Workspace when workspaceId == null || !workspaceId.IsValidUUID():
                    return "WorkspaceId must be a valid UUID";
                case ApiAlertAudience.Account when accountId == null || !accountId.IsValidUUID():
                    return "AccountId must be a valid UUID";
                case ApiAlertAudience.Account when workspaceId != null && !workspaceId.IsValidUUID():
                    return "WorkspaceId must be a valid UUID";
                case ApiAlertAudience.Account:
                case ApiAlertAudience.Workspace:
                case ApiAlertAudience.Project:
                    break;
                default:
                    return "Audience is not valid";
            }

            // Enum.IsDefined rejects a severity cast from a number that has no named member.
            if (!Enum.IsDefined(content.Severity)) return "Severity is not valid";
            // Length is read only after IsValidStr passes, because || short-circuits.
            if (!content.Category.IsValidStr() || content.Category.Length > ApiAlertsConsts.CategoryMaxLength) return "Category is required and must not exceed 100 characters";
            if (!content.Title.IsValidStr() || content.Title.Length > ApiAlertsConsts.TitleMaxLength) return "Title is required and must not exceed 255 characters";
            if (!content.Message.IsValidStr()) return "Message is required";
            // A null Payload is allowed, but non-null text must parse as JSON, and PostgreSQL
            // casts it to jsonb on insert.
            if (content.Payload != null && !IsValidJson(content.Payload)) return "Payload must be a valid JSON document";
            return null;
        }

        private static bool IsValidJson(string json)
        {
            try
            {
                // The parsed document is disposed at once, since all that matters is whether
                // parsing throws.
                using var _ = JsonDocument.Parse(json);
                return true;
            }
            catch (JsonException)
            {
                // Only a JsonException counts as invalid, and any other exception propagates.
                return false;
            }
        }
    }
}
