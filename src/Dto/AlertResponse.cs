using System;
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Alerts.Dto
{
    /// <summary>
    /// Common alert representation, scoped to the alerts viewer.
    /// </summary>
    public class AlertResponse : BaseApiResponseDto
    {
        /// <summary>
        /// Alert id.
        /// </summary>
        public required string Id { get; set; }

        /// <summary>
        /// The alert audience scope.
        /// </summary>
        public required ApiAlertAudience Audience { get; set; }

        /// <summary>
        /// The target workspace id, when the alert audience is "Workspace".
        /// </summary>
        public required string? WorkspaceId { get; set; }

        /// <summary>
        /// The alert severity.
        /// </summary>
        public required ApiAlertSeverity Severity { get; set; }

        /// <summary>
        /// The client defined category, independent from the severity.
        /// </summary>
        public required string Category { get; set; }

        /// <summary>
        /// The alert title.
        /// </summary>
        public required string Title { get; set; }

        /// <summary>
        /// The alert message body.
        /// </summary>
        public required string Message { get; set; }

        /// <summary>
        /// The optional client defined payload as plain JSON.
        /// </summary>
        public required string? Payload { get; set; }

        /// <summary>
        /// Indicates whether the sender's account read the alert.
        /// </summary>
        public required bool IsRead { get; set; }

        /// <summary>
        /// The date/time at which the sender's account read the alert, in UTC.
        /// </summary>
        public required DateTime? ReadAt { get; set; }

        /// <summary>
        /// The date/time at which the alert stops being returned, in UTC.
        /// </summary>
        public required DateTime ExpiresAt { get; set; }

        /// <summary>
        /// The date/time at which the alert was created, in UTC.
        /// </summary>
        public required DateTime CreatedAt { get; set; }
    }
}
