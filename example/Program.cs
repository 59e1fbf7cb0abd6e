/*
 * Builds the alerts API host: passes the host's configuration to the auth configurator, registers
 * monitoring, the alerts services and jobs, then maps controllers.
 */
using AlertsExample;
using Jalvavik.Api.Alerts.Dependency;
using Jalvavik.Monitoring;
using Jalvavik.Monitoring.Abstract;

var builder = WebApplication.CreateBuilder(args);

// The configurator's field copies Settings when constructed, so this must precede AddApiAlerts.
ExampleAuthConfigurator.Settings = builder.Configuration;
builder.Services.AddSingleton<IMonitoringService, MonitoringService>();
builder.Services.AddSingleton(typeof(IMonitoringService<>), typeof(MonitoringService<>));
builder.Services.AddApiAlerts<ExampleAuthConfigurator, ExamplePermissions>();
builder.Services.AddApiAlertsJobs();

var app = builder.Build();
app.MapControllers();
app.UseApiAlerts();
app.Run();
