using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Provider;

namespace AlertsExample;

/// <summary>
/// The host's auth configurator: the alerts database is the one that the setting Alerts:Driver
/// names (MySql or PostgreSql), reached with Alerts:ConnectionStrings:{driver}.
/// </summary>
public class ExampleAuthConfigurator : BaseApiAuthConfigurator<ExamplePermissions>, ISupportAlertsConfigurator
{
    /// <summary>
    /// The host's settings, set by Program before AddApiAlerts creates its instance with default
    /// parameters.
    /// </summary>
    public static IConfiguration Settings { get; set; } = new ConfigurationManager();

    private readonly IConfiguration _settings = Settings;

    public UnitOfWorkDriverType DriverType => _settings.GetValue<UnitOfWorkDriverType>("Alerts:Driver");

    public void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions options)
    {
        options.DriverType = DriverType;
        options.ConnectionString = _settings[$"Alerts:ConnectionStrings:{DriverType}"];
    }
}

/// <summary>The host's token permissions.</summary>
public class ExamplePermissions : BaseApiPermissions, IHasAlertsPermissions
{
    public string Alerts => nameof(Alerts);
}
