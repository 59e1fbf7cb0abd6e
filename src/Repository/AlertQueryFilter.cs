/*
 * Carries the viewer's identity, linked workspaces and optional narrowing criteria that the alerts
 * repository turns into SQL conditions; a null WorkspaceId or Severity, or a false UnreadOnly,
 * adds no condition.
 */
using System.Collections.Generic;

namespace Jalvavik.Api.Alerts.Repository
{
    internal class AlertQueryFilter
    {
        public required string ProjectId { get; set; }

        public required string AccountId { get; set; }

        /// <summary>IDs of workspaces whose alerts the account also sees.</summary>
        public required IReadOnlyCollection<string> LinkedWorkspaceIds { get; set; }

        public string? WorkspaceId { get; set; }

        public bool UnreadOnly { get; set; }

        public string? Severity { get; set; }
    }
}
