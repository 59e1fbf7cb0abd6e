// Stand-in for the maker's registration helpers (Jalvavik.Api.Core.Controllers and
// Jalvavik.Api.Core.Extensions).
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Jalvavik.Api.Core.Controllers
{
    public static class ControllerInjectorExtension
    {
        /// <summary>
        /// Adds a controller that has no route of its own under "api/" and its name without the
        /// "Api" prefix and the "Controller" suffix, in lower case: ApiAlertsController answers at
        /// api/alerts.
        /// </summary>
        public static IServiceCollection RegisterController<T>(this IServiceCollection services) where T : ControllerBase
        {
            string name = typeof(T).Name;
            name = name[(name.StartsWith("Api") ? 3 : 0)..^(name.EndsWith("Controller") ? 10 : 0)];
            services.AddControllers().AddApplicationPart(typeof(T).Assembly);
            services.Configure<MvcOptions>(o => o.Conventions.Add(new RoutePrefixConvention(typeof(T), "api/" + name.ToLowerInvariant())));
            return services;
        }

        private sealed class RoutePrefixConvention(Type controllerType, string prefix) : IControllerModelConvention
        {
            public void Apply(ControllerModel controller)
            {
                if (controller.ControllerType != controllerType) return;
                foreach (var selector in controller.Selectors.Where(s => s.AttributeRouteModel == null))
                {
                    selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(prefix));
                }
            }
        }
    }
}

namespace Jalvavik.Api.Core.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>Registers a configurator of the host, resolved once per scope.</summary>
        public static IServiceCollection AddScopedServiceConfigurator<TService, TImpl>(this IServiceCollection services)
            where TService : class where TImpl : class, TService
            => services.AddScoped<TService, TImpl>();

        /// <summary>Adds a hosted service that <see cref="IsHostedServiceRegistered{T}"/> can find.</summary>
        public static IServiceCollection AddDetectableHostedService<T>(this IServiceCollection services) where T : class, IHostedService
        {
            services.AddSingleton<T>();
            return services.AddHostedService(sp => sp.GetRequiredService<T>());
        }

        public static bool IsRegistered<T>(this IServiceCollection services)
            => services.Any(d => d.ServiceType == typeof(T));

        public static bool IsHostedServiceRegistered<T>(this IServiceProvider serviceProvider) where T : IHostedService
            => serviceProvider.GetRequiredService<IServiceProviderIsService>().IsService(typeof(T));
    }
}
