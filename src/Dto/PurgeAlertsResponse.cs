using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Alerts.Dto
{
    /// <summary>
    /// Result of purging expired alerts beyond the grace period.
    /// </summary>
    public class PurgeAlertsResponse : BaseApiResponseDto
    {
        /// <summary>
        /// Number of alerts deleted.
        /// </summary>
        public required int DeletedCount { get; set; }
    }
}
