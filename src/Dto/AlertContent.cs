using System;
using Jalvavik.Api.Alerts.Abstract;

namespace Jalvavik.Api.Alerts.Dto
{
    /// <summary>
    /// Common alert content.
    /// </summary>
    public class AlertContent
    {
        /// <summary>
        /// The alert severity.
        /// </summary>
        public ApiAlertSeverity Severity { get; set; }

        /// <summary>
        /// The alert category, independent from the severity, e.g. "domain" or "subscription".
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
        /// An optional plain (unciphered) JSON object with client defined context.
        /// </summary>
        public string? Payload { get; set; }

        /// <summary>
        /// An optional expiration date/time in UTC.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
    }
}
