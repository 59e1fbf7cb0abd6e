/*
 * Creates the PostgreSQL version of the alerts schema, with the same Alert and AlertState tables
 * and the same audience CHECK as the MySQL migrator. It uses JSONB and TIMESTAMP in place of JSON
 * and DATETIME. The indexes are created as separate statements. All statements use IF NOT EXISTS,
 * so a rerun leaves existing objects unchanged.
 */
using System.Data;
using Dapper.Transaction;
using Jalvavik.Api.Data.Migration;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Alerts.Data.PostgreSql
{
    /// <summary>
    /// Api Alerts data migrator for PostgreSQL.
    /// </summary>
    internal class ApiAlertsDataPostgreSqlMigrator : BaseDapperPostgreSqlDataMigrator
    {
        /// <inheritdoc />
        public override string MigrationTableName => "AlertsMigrationHistory";

        /// <summary>
        /// Instantiates Api Alerts data migrator for PostgreSQL database.
        /// </summary>
        /// <param name="monitoring">Monitoring service instance.</param>
        public ApiAlertsDataPostgreSqlMigrator(IMonitoringService monitoring) : base(monitoring)
        {
        }

        /// <inheritdoc />
        protected override void ApplyInitScript(IDbTransaction transaction)
        {
            // UpdatedAt only has a NOW() default and no ON UPDATE clause. It gets its value at
            // insert and changes only when an UPDATE writes it explicitly. The audience CHECK
            // matches the MySQL rule: Project has no targets, Workspace has only a WorkspaceId,
            // and Account has an AccountId.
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
    Payload     JSONB,
    ExpiresAt   TIMESTAMP NOT NULL,
    CreatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    UpdatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    CONSTRAINT chk_alert_audience CHECK (
        (Audience = 'Project' AND WorkspaceId IS NULL AND AccountId IS NULL)
        OR (Audience = 'Workspace' AND WorkspaceId IS NOT NULL AND AccountId IS NULL)
        OR (Audience = 'Account' AND AccountId IS NOT NULL)
    )
)");

            // PostgreSQL's CREATE TABLE has no inline INDEX clause, so both indexes are created
            // here, in one command holding two statements. The names match the MySQL ones.
            transaction.Execute(@"
CREATE INDEX IF NOT EXISTS idx_alert_project_audience_createdat ON Alert(ProjectId, Audience, CreatedAt);
CREATE INDEX IF NOT EXISTS idx_alert_account_createdat ON Alert(AccountId, CreatedAt)");

            // One state row per (alert, account). Deleting an alert cascades to its state rows.
            transaction.Execute(@"
CREATE TABLE IF NOT EXISTS AlertState (
    AlertId     VARCHAR(36) NOT NULL,
    AccountId   VARCHAR(36) NOT NULL,
    ReadAt      TIMESTAMP,
    DismissedAt TIMESTAMP,
    UpdatedAt   TIMESTAMP NOT NULL DEFAULT NOW(),
    PRIMARY KEY (AlertId, AccountId),
    FOREIGN KEY (AlertId) REFERENCES Alert(Id) ON DELETE CASCADE ON UPDATE CASCADE
)");
        }
    }
}
