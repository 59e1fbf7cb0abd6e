using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Dto;
using Jalvavik.Api.Alerts.Repository.Mapper.Cases;
using Jalvavik.Api.Alerts.Entity;
using Jalvavik.Core.Mapper.Dependency;

namespace Jalvavik.Api.Alerts.Repository.Mapper
{
    /// <summary>
    /// Registers the alerts module's mapper cases into the global <see cref="TypeMapperOptions"/>.
    /// </summary>
    internal static class AlertsApiMapperCasesInjector
    {
        /// <summary>
        /// Adds the alerts module's mapper cases.
        /// </summary>
        /// <param name="mapperOptions">Type mapper options to register the cases into.</param>
        public static void AddAlertsApiMapperCases(this TypeMapperOptions mapperOptions)
        {
            // Only the entity-to-response direction is registered, so mapping a response back into
            // an entity has no case here and is never used by this module.
            mapperOptions.AddCase<AlertResponse, AlertEntity>(new ApiAlertEntityMapperCase());
        }
    }
}
