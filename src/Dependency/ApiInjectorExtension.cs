/*
 * Wires the alerts module into the host in three steps. AddApiAlerts registers the configurator,
 * the keyed unit of work and driver options, the migrator for the configured database, the mapper
 * case, the service, the repository and the controller. AddApiAlertsJobs adds the periodic cleanup
 * hosted service and throws unless AddApiAlerts ran before it. UseApiAlerts runs at startup: it
 * warns when the cleanup job is not registered and, unless told to skip, applies migrations in one
 * transaction that is committed on success or rolled back and rethrown on failure.
 */
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Controllers;
using Jalvavik.Api.Alerts.Data.MySql;
using Jalvavik.Api.Alerts.Data.PostgreSql;
using Jalvavik.Api.Alerts.Jobs;
using Jalvavik.Api.Alerts.Repository;
using Jalvavik.Api.Alerts.Repository.Mapper;
using Jalvavik.Api.Alerts.Services;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Controllers;
using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Extensions;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Api.Data.Provider;
using Jalvavik.Core.Mapper.Dependency;
using Jalvavik.Core.Utils;
using Microsoft.AspNetCore.Routing;
using System;
using System.Data;

namespace Jalvavik.Api.Alerts.Dependency
{
    /// <summary>
    /// Alerts module injection dependency extension.
    /// </summary>
    public static class ApiInjectorExtension
    {
        /// <summary>
        /// Add Jalvavik Api Alerts library services.
        /// </summary>
        /// <typeparam name="TApiAuthConfigurator">Api auth configurator.</typeparam>
        /// <typeparam name="TPermissions">Auth token permissions.</typeparam>
        /// <param name="services">Service collection.</param>
        /// <returns>Service collection for services chain call support.</returns>
        /// <exception cref="ApiFatalException"></exception>
        public static IServiceCollection AddApiAlerts<TApiAuthConfigurator, TPermissions>(this IServiceCollection services)
            where TApiAuthConfigurator : BaseApiAuthConfigurator<TPermissions>, ISupportAlertsConfigurator
            where TPermissions : BaseApiPermissions, IHasAlertsPermissions
        {
            // Makes the host's configurator available per scope under the
            // ISupportAlertsConfigurator interface.
            services.AddScopedServiceConfigurator<ISupportAlertsConfigurator, TApiAuthConfigurator>();

            // A separate configurator instance is built here, at registration time, because its
            // DriverType and unit-of-work settings are needed before the container exists. The
            // closures below capture this instance.
            var apiAuthConfigurator = ActivatorUtils.CreateInstanceWithDefaultParams<TApiAuthConfigurator>();

            // The factory builds a new options object whose DriverType is read from the captured
            // configurator.
            services.AddKeyedSingleton<ApiUnitOfWorkDbDriverOptions>(ApiAlertsConsts.DbDriverOptions,
                (serviceProvider, serviceKey) => new ApiUnitOfWorkDbDriverOptions
                {
                    DriverType = apiAuthConfigurator.DriverType
                });

            services.AddUnitOfWorkSupport<IDbTransaction>((o) =>
            {
                // This key names the alerts unit of work. The controller's UnitOfWork attribute,
                // the cleanup job and UseApiAlerts all resolve it with the same
                // ApiAlertsConsts.UnitOfWorkName.
                o.Key = ApiAlertsConsts.UnitOfWorkName;
                apiAuthConfigurator.ConfigureUnitOfWorkProvider(o);
            });

            // Only MySQL and PostgreSQL have a schema migrator. Any other driver type throws
            // ApiFatalException while services are being registered, before the application
            // starts.
            switch (apiAuthConfigurator.DriverType)
            {
                case UnitOfWorkDriverType.MySql:
                    // Keyed by DbMigratorName, which is the key UseApiAlerts resolves when it
                    // applies migrations.
                    services.AddKeyedTransient<IApiDataMigrator<IDbTransaction>, ApiAlertsDataMySqlMigrator>(
                        ApiAlertsConsts.DbMigratorName);
                    break;
                case UnitOfWorkDriverType.PostgreSql:
                    services.AddKeyedTransient<IApiDataMigrator<IDbTransaction>, ApiAlertsDataPostgreSqlMigrator>(
                        ApiAlertsConsts.DbMigratorName);
                    break;
                default:
                    throw new ApiFatalException($"Unexpected driver type {apiAuthConfigurator.DriverType}");
            }

            // Adds the AlertEntity to AlertResponse mapping case to the shared type mapper.
            services.AddTypeMapper((o) =>
            {
                o.AddAlertsApiMapperCases();
            });

            // Both the service and the repository are transient, so every resolution gets a new
            // instance.
            services.AddTransient<IApiAlertsService, ApiAlertsService>();
            services.AddTransient<IApiAlertsRepository, ApiAlertsRepository>();

            // Exposes ApiAlertsController to routing.
            services.RegisterController<ApiAlertsController>();

            return services;
        }

        /// <summary>
        /// Add the alerts background services, e.g. the periodic cleanup of expired alerts. Hosts
        /// that prefer to run those tasks elsewhere may simply not call this.
        /// </summary>
        /// <param name="services">Service collection.</param>
        /// <returns>Service collection for services chain call support.</returns>
        /// <exception cref="ApiFatalException"></exception>
        public static IServiceCollection AddApiAlertsJobs(this IServiceCollection services)
        {
            // The cleanup job resolves IApiAlertsService at run time. Requiring it here turns a
            // wrong call order into a startup error instead of a failure inside the background
            // loop.
            if (!services.IsRegistered<IApiAlertsService>())
            {
                throw new ApiFatalException(
                    $"{nameof(IApiAlertsService)} is required for the alerts jobs, use {nameof(AddApiAlerts)} first");
            }

            // Registers the cleanup job as a hosted service. UseApiAlerts checks for this
            // registration and logs a warning when it is absent.
            services.AddDetectableHostedService<ApiAlertsCleanupBackgroundService>();

            return services;
        }

        /// <summary>
        /// Jalvavik Api Alerts library application extension.
        /// </summary>
        /// <param name="builder">End point route builder.</param>
        /// <param name="skipMigrationCheck">True to skip database migration check, false to check.</param>
        /// <returns>Endpoint route builder instance for continues call.</returns>
        public static IEndpointRouteBuilder UseApiAlerts(this IEndpointRouteBuilder builder,
            bool skipMigrationCheck = false)
        {
            // The scope provides the unit of work and the migrator for the migration run and
            // disposes them afterwards.
            using (var scope = builder.ServiceProvider.CreateScope())
            {
                var serviceProvider = scope.ServiceProvider;
                var monitoring = serviceProvider.GetRequiredService<Monitoring.Abstract.IMonitoringService>();

                // A missing cleanup job only produces a warning and startup continues. Expired
                // alerts are then not deleted by this host.
                if (!builder.ServiceProvider.IsHostedServiceRegistered<ApiAlertsCleanupBackgroundService>())
                {
                    monitoring.LogWarning(
                        $"{nameof(ApiAlertsCleanupBackgroundService)} is not registered, the expired alerts cleanup jobs " +
                        $"won't run on this host, use {nameof(AddApiAlertsJobs)} if they should");
                }

                // Passing skipMigrationCheck as true skips the schema step entirely, and no unit
                // of work or migrator is resolved.
                if (!skipMigrationCheck)
                {
                    var apiUnitOfWork = serviceProvider.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(
                        ApiAlertsConsts.UnitOfWorkName);
                    var dataMigrator = serviceProvider
                        .GetRequiredKeyedService<IApiDataMigrator<IDbTransaction>>(ApiAlertsConsts.DbMigratorName);
                    try
                    {
                        // Every pending migration runs on the unit of work's active transaction,
                        // and a single commit follows.
                        dataMigrator.ApplyMigrations(serviceProvider, apiUnitOfWork.GetActiveTransaction());
                        apiUnitOfWork.CommitActiveTransaction();
                    }
                    catch (Exception ex)
                    {
                        // On any failure the transaction is rolled back before logging. The
                        // exception is then rethrown, so endpoint setup stops.
                        apiUnitOfWork.RollbackActiveTransaction();
                        monitoring.LogException($"Failed to execute alerts migration scripts", ex);
                        monitoring.LogError($"Failed to execute alerts migration scripts");

                        throw;
                    }
                }
            }

            // Returns the same builder so calls can be chained.
            return builder;
        }
    }
}
