/*
 * Creates the MySQL schema for the alerts module: an Alert table holding every alert with its
 * audience target, and an AlertState table holding per-account read and dismiss timestamps. The
 * base migrator calls ApplyInitScript with an open transaction, and progress is recorded in the
 * AlertsMigrationHistory table. Each statement uses IF NOT EXISTS, so running it again over
 * existing tables leaves them unchanged.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Alerts.Data.MySql
{
    /// <summary>
    /// Api Alerts data migrator for MySQL.
    /// </summary>
    internal class ApiAlertsDataMySqlMigrator : BaseDapperMySqlDataMigrator
    {
        /// <inheritdoc />
        public override string MigrationTableName => "AlertsMigrationHistory";

        /// <summary>
        /// Instantiates Api Alerts data migrator for MySQL database.
        /// </summary>
        /// <param name="monitoring">Monitoring service instance.</param>
        public ApiAlertsDataMySqlMigrator(IMonitoringService monitoring) : base(monitoring)
        {
        }

        /// <inheritdoc />
        protected override void ApplyInitScript(IDbTransaction transaction)
        {
            // Turns off autocommit for this session, so the server does not commit each statement
            // on its own.
            transaction.Execute("SET autocommit = 0");

            // The CHECK constraint ties Audience to its targets. 'Project' needs both WorkspaceId
            // and AccountId null. 'Workspace' needs a WorkspaceId and no AccountId. 'Account'
            // needs an AccountId and leaves WorkspaceId free. For example, a row with Audience
            // 'Workspace' and an AccountId set is rejected. The two indexes start with
            // ProjectId/Audience and AccountId, each followed by CreatedAt.
            transaction.Execute(@"
CREATE TABLE IF NOT EXISTS Alert (
    Id          VARCHAR(36) PRIMARY KEY,
    ProjectId   VARCHAR(36) NOT NULL,
    Audience    VARCHAR(20) NOT NULL,
    WorkspaceId VARCHAR(36),
    AccountId   VARCHAR(36),
    Severity    VARCHAR(20) NOT NULL,
    Category    VARCHAR(100) NOT NULL,
    Title       VARCHAR(255) NOT NULL,
    Message     TEXT NOT NULL,
    Payload     JSON,
    ExpiresAt   DATETIME NOT NULL,
    CreatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    UpdatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    INDEX idx_alert_project_audience_createdat (ProjectId, Audience, CreatedAt),
    INDEX idx_alert_account_createdat (AccountId, CreatedAt),
    CONSTRAINT chk_alert_audience CHECK (
        (Audience = 'Project' AND WorkspaceId IS NULL AND AccountId IS NULL)
        OR (Audience = 'Workspace' AND WorkspaceId IS NOT NULL AND AccountId IS NULL)
        OR (Audience = 'Account' AND AccountId IS NOT NULL)
    )
)");

            // There is one state row per (alert, account) pair, so read and dismissed state is
            // kept per account and never shared. When an alert row is deleted, for example by the
            // expired-alert purge, its state rows go with it through ON DELETE CASCADE.
            transaction.Execute(@"
CREATE TABLE IF NOT EXISTS AlertState (
    AlertId     VARCHAR(36) NOT NULL,
    AccountId   VARCHAR(36) NOT NULL,
    ReadAt      DATETIME NULL,
    DismissedAt DATETIME NULL,
    UpdatedAt   DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,
    PRIMARY KEY (AlertId, AccountId),
    FOREIGN KEY (AlertId) REFERENCES Alert(Id) ON DELETE CASCADE ON UPDATE CASCADE
)");
        }
    }
}
