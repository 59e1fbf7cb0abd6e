// Stand-in for the maker's monitoring (Jalvavik.Monitoring): handed on to Microsoft.Extensions.Logging.
using Jalvavik.Monitoring.Abstract;
using Microsoft.Extensions.Logging;

namespace Jalvavik.Monitoring.Abstract
{
    public interface IMonitoringService
    {
        void LogInformation(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogException(string message, Exception exception);
    }

    public interface IMonitoringService<T> : IMonitoringService
    {
    }
}

namespace Jalvavik.Monitoring
{
    public class MonitoringService : IMonitoringService
    {
        private readonly ILogger _logger;

        public MonitoringService(ILoggerFactory loggerFactory) : this(loggerFactory.CreateLogger("Monitoring"))
        {
        }

        protected MonitoringService(ILogger logger)
        {
            _logger = logger;
        }

        public void LogInformation(string message) => _logger.LogInformation("{Message}", message);

        public void LogWarning(string message) => _logger.LogWarning("{Message}", message);

        public void LogError(string message) => _logger.LogError("{Message}", message);

        public void LogException(string message, Exception exception) => _logger.LogError(exception, "{Message}", message);
    }

    public class MonitoringService<T> : MonitoringService, IMonitoringService<T>
    {
        public MonitoringService(ILogger<T> logger) : base(logger)
        {
        }
    }
}
