/*
 * Runs a hosted loop that deletes alerts whose expiry is more than the retention period in the
 * past. It purges once at start and then waits CleanupIntervalMinutes between runs. Each run opens
 * its own DI scope, so the unit of work and alerts service are new every time. An exception thrown
 * by the purge call is logged and its transaction rolled back, and the loop goes on to the next
 * interval.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Services;
using Jalvavik.Api.Data;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Alerts.Jobs
{
    /// <summary>
    /// Background service responsible for periodically deleting alerts that expired beyond the
    /// grace period.
    /// </summary>
    public sealed class ApiAlertsCleanupBackgroundService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IMonitoringService<ApiAlertsCleanupBackgroundService> _monitoring;
        /// <summary>
        /// The interval is fixed when the service is constructed, from the module constant.
        /// </summary>
        private readonly TimeSpan _cleanupInterval = TimeSpan.FromMinutes(ApiAlertsConsts.CleanupIntervalMinutes);

        /// <summary>
        /// Instantiates <see cref="ApiAlertsCleanupBackgroundService"/> instance.
        /// </summary>
        /// <param name="serviceProvider">Service provider, used to create a scope per run.</param>
        /// <param name="monitoring">Monitoring service.</param>
        public ApiAlertsCleanupBackgroundService(
            IServiceProvider serviceProvider,
            IMonitoringService<ApiAlertsCleanupBackgroundService> monitoring)
        {
            _serviceProvider = serviceProvider;
            _monitoring = monitoring;
        }

        /// <inheritdoc />
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _monitoring.LogInformation("Alerts cleanup Background Service is starting.");

            // The first purge runs right away at startup, before any delay.
            while (!stoppingToken.IsCancellationRequested)
            {
                await PurgeExpiredAlertsAsync();

                try
                {
                    // The stopping token cancels the delay. The resulting
                    // OperationCanceledException is caught and ends the loop, so shutdown does not
                    // wait out the rest of the interval.
                    await Task.Delay(_cleanupInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            _monitoring.LogInformation("Alerts cleanup Background Service is stopping.");
        }

        private async Task PurgeExpiredAlertsAsync()
        {
            using var scope = _serviceProvider.CreateScope();

            // Resolved from the same scope as the service, so the rollback below acts on this
            // run's unit of work.
            var unitOfWork = scope.ServiceProvider.GetRequiredKeyedService<IUnitOfWork<IDbTransaction>>(
                ApiAlertsConsts.UnitOfWorkName);

            try
            {
                var result = await scope.ServiceProvider
                    .GetRequiredService<IApiAlertsService>()
                    .PurgeExpiredAlertsAsync();

                // A log line is written only on success with a positive count. For example,
                // DeletedCount 0 writes nothing, and DeletedCount 3 writes one line naming 3
                // alerts.
                if (result.IsApiSuccess && result.Response.DeletedCount > 0)
                {
                    _monitoring.LogInformation(
                        $"Deleted {result.Response.DeletedCount} alert(s) that expired more than " +
                        $"{ApiAlertsConsts.ExpiredRetentionDays} days ago.");
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after rollback and logging, so one failed run does
                // not stop the background service.
                unitOfWork.RollbackActiveTransaction();
                _monitoring.LogException("Error deleting expired alerts", ex);
            }
        }
    }
}
