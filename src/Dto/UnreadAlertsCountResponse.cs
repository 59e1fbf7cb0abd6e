using Jalvavik.Api.Core.Abstract;

namespace Jalvavik.Api.Alerts.Dto
{
    /// <summary>
    /// The number of unread, non-expired, non-dismissed alerts visible to the viewer.
    /// </summary>
    public class UnreadAlertsCountResponse : BaseApiResponseDto
    {
        /// <summary>
        /// The unread alerts count.
        /// </summary>
        public required int UnreadCount { get; set; }
    }
}
