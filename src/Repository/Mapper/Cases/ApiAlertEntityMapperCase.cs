/*
 * Turns a stored AlertEntity into the public AlertResponse. It parses the stored Audience and
 * Severity strings into enums and derives the read flag from ReadAt. The entity's ProjectId,
 * AccountId and UpdatedAt are not copied.
 */
using System;
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Dto;
using Jalvavik.Api.Alerts.Entity;
using Jalvavik.Core.Mapper;

namespace Jalvavik.Api.Alerts.Repository.Mapper.Cases
{
    /// <summary>
    /// Maps an <see cref="AlertEntity"/> to the public <see cref="AlertResponse"/>, deriving the
    /// enum and read state.
    /// </summary>
    internal sealed class ApiAlertEntityMapperCase : IMapperFromCase<AlertResponse, AlertEntity>
    {
        /// <inheritdoc />
        public AlertResponse MapFromModel(AlertEntity entity, object? context)
        {
            // Enum.Parse is case-sensitive and throws ArgumentException when the stored text is
            // not an enum member name. IsRead is true exactly when ReadAt has a value, so a null
            // ReadAt gives IsRead false.
            return new AlertResponse
            {
                Id = entity.Id,
                Audience = Enum.Parse<ApiAlertAudience>(entity.Audience),
                WorkspaceId = entity.WorkspaceId,
                Severity = Enum.Parse<ApiAlertSeverity>(entity.Severity),
                Category = entity.Category,
                Title = entity.Title,
                Message = entity.Message,
                Payload = entity.Payload,
                IsRead = entity.ReadAt.HasValue,
                ReadAt = entity.ReadAt,
                ExpiresAt = entity.ExpiresAt,
                CreatedAt = entity.CreatedAt,
            };
        }
    }
}
