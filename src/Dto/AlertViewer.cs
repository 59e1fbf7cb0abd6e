using System.Collections.Generic;

namespace Jalvavik.Api.Alerts.Dto
{
    /// <summary>
    /// Identifies who is consulting or managing alerts. Holds the token metadata relevant to the
    /// alert audience logic so it can be safely passed across the service's private methods.
    /// </summary>
    public class AlertViewer
    {
        /// <summary>
        /// The project tenant.
        /// </summary>
        public required string ProjectId { get; set; }

        /// <summary>
        /// The authenticated account.
        /// </summary>
        public required string AccountId { get; set; }

        /// <summary>
        /// The workspaces the account has an active link to.
        /// </summary>
        public required IReadOnlyCollection<string> LinkedWorkspaceIds { get; set; }

        /// <summary>
        /// When set, restricts the request to a single consulted workspace.
        /// </summary>
        public string? WorkspaceId { get; set; }
    }
}
