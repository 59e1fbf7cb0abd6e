/*
 * Shared settings for the alerts module: names for the unit of work, migrator and driver options,
 * caps on title and category length and on page size, and alert lifetime timings. Each unit is
 * given in the constant's name, as days or minutes.
 */
namespace Jalvavik.Api.Alerts.Abstract;

public static class ApiAlertsConsts {
    public const string UnitOfWorkName = "ApiAlertsUnitOfWork";
    public const string DbMigratorName = "ApiAlertsDbMigrator";
    public const string DbDriverOptions = "ApiAlertsDbDriverOptions";

    public const int TitleMaxLength = 255;
    public const int CategoryMaxLength = 100;
    public const int MaxPageSize = 100;

    public const int DefaultTtlDays = 90;

    public const int ExpiredRetentionDays = 7;

    public const int CleanupIntervalMinutes = 60;
}
