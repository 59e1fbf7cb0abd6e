using System;

namespace Jalvavik.Api.Alerts.Entity
{
    /// <summary>
    /// Represents a common alert, visible according to its audience: the whole project, a specific
    /// workspace, or a specific user.
    /// </summary>
    internal class AlertEntity
    {
        /// <summary>
        /// Alert id.
        /// </summary>
        public required string Id { get; set; }

        /// <summary>
        /// The project the alert belongs to.
        /// </summary>
        public required string ProjectId { get; set; }

        /// <summary>
        /// The alert audience scope, as stored.
        /// </summary>
        /// <see cref="Abstract.ApiAlertAudience"/>
        public required string Audience { get; set; }

        /// <summary>
        /// The target workspace id, when <see cref="Audience"/> is "Workspace".
        /// </summary>
        public required string? WorkspaceId { get; set; }

        /// <summary>
        /// The target account id, when <see cref="Audience"/> is "Account".
        /// </summary>
        public required string? AccountId { get; set; }

        /// <summary>
        /// The alert severity, as stored.
        /// </summary>
        /// <see cref="Abstract.ApiAlertSeverity"/>
        public required string Severity { get; set; }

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
        /// The optional client defined payload as plain (unciphered) JSON.
        /// </summary>
        public required string? Payload { get; set; }

        /// <summary>
        /// The date/time at which the alert stops being returned, in UTC.
        /// </summary>
        public required DateTime ExpiresAt { get; set; }

        /// <summary>
        /// The date/time at which the alert was created, in UTC.
        /// </summary>
        public required DateTime CreatedAt { get; set; }

        /// <summary>
        /// The date/time at which the row was last updated, in UTC.
        /// </summary>
        public required DateTime UpdatedAt { get; set; }

        /// <summary>
        /// The date/time at which the alert was read, exclusive to the sender's account.
        /// </summary>
        public DateTime? ReadAt { get; set; }
    }
}
