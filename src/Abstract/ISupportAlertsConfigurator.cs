using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Provider;

namespace Jalvavik.Api.Alerts.Abstract;

/// <summary>
/// Implemented by the host's auth configurator to pick the alerts database driver and configure
/// its unit of work.
/// </summary>
public interface ISupportAlertsConfigurator {
    UnitOfWorkDriverType DriverType { get; }

    void ConfigureUnitOfWorkProvider(ApiUnitOfWorkOptions options);
}
