/*
 * Stores alerts in an Alert table and each account's read and dismissed marks in an AlertState
 * table, running every query through a keyed unit of work. Every viewer-facing query joins
 * AlertState for the calling account and takes its conditions from BuildWhere, which limits rows
 * to the project, to unexpired alerts and to the audiences the viewer may see. Marking read or
 * dismissing first checks visibility with those same conditions and then upserts AlertState rows,
 * so an alert the account cannot see is not marked. The SQL switches between PostgreSQL syntax and
 * ON DUPLICATE KEY syntax according to the configured driver type.
 */
using Dapper.Transaction;
using Microsoft.Extensions.DependencyInjection;
using Jalvavik.Api.Alerts.Abstract;
using Jalvavik.Api.Alerts.Entity;
using Jalvavik.Api.Data;
using Jalvavik.Api.Data.Dependency;
using Jalvavik.Api.Data.Provider;
using System.Data;
using System.Text;

namespace Jalvavik.Api.Alerts.Repository
{
    internal class ApiAlertsRepository : IApiAlertsRepository
    {
        /// <summary>
        /// The a alias refers to the Alert table as it is named in AlertWithViewerState.
        /// </summary>
        private const string AlertColumns = "a.Id, a.ProjectId, a.Audience, a.WorkspaceId, a.AccountId, a.Severity, a.Category, a.Title, a.Message, a.Payload, a.ExpiresAt, a.CreatedAt, a.UpdatedAt";

        private const string AlertWithViewerState = "Alert a LEFT JOIN AlertState s ON s.AlertId = a.Id AND s.AccountId = @AccountId";

        private readonly IUnitOfWork<IDbTransaction> _unitOfWork;
        private readonly ApiUnitOfWorkDbDriverOptions _dbDriverOptions;

        public ApiAlertsRepository([FromKeyedServices(ApiAlertsConsts.UnitOfWorkName)] IUnitOfWork<IDbTransaction> unitOfWork, [FromKeyedServices(ApiAlertsConsts.DbDriverOptions)] ApiUnitOfWorkDbDriverOptions dbDriverOptions)
        {
            _unitOfWork = unitOfWork;
            _dbDriverOptions = dbDriverOptions;
        }

        public async Task<bool> InsertAsync(AlertEntity alert)
        {
            // PostgreSQL needs an explicit jsonb cast for the text payload, while other drivers
            // take the string as it is.
            string jsonCast = _dbDriverOptions.DriverType == UnitOfWorkDriverType.PostgreSql ? "::jsonb" : "";

            string query = @$"
            INSERT INTO Alert (Id, ProjectId, Audience, WorkspaceId, AccountId, Severity, Category, Title, Message, Payload, ExpiresAt, CreatedAt, UpdatedAt)
            VALUES (@Id, @ProjectId, @Audience, @WorkspaceId, @AccountId, @Severity, @Category, @Title, @Message, @Payload{jsonCast}, @ExpiresAt, @CreatedAt, @UpdatedAt)";

            // Dapper binds each @ name to the entity property of the same name, and the method
            // returns true when at least one row was inserted.
            return await _unitOfWork.WriteAsync(async transaction => await transaction.ExecuteAsync(query, alert) > 0, useTransaction: true);
        }

        public async Task<bool> ExpireAsync(string alertId)
        {
            // Expiry is only ever pulled forward, so an alert already past its ExpiresAt keeps
            // that earlier time; UpdatedAt is set regardless, so any existing Id counts as found.
            string query = @"
            UPDATE Alert
            SET ExpiresAt = CASE WHEN ExpiresAt > @Now THEN @Now ELSE ExpiresAt END, UpdatedAt = @Now
            WHERE Id = @Id";

            return await _unitOfWork.WriteAsync(async transaction => await transaction.ExecuteAsync(query, new { Id = alertId, Now = DateTime.UtcNow }) > 0, useTransaction: true);
        }

        public async Task<int> DeleteExpiredBeforeAsync(DateTime cutoff)
        {
            // Deletes by expiry alone, across all projects and audiences, and returns the number
            // of rows removed.
            string query = "DELETE FROM Alert WHERE ExpiresAt < @Cutoff";
            return await _unitOfWork.WriteAsync(async transaction => await transaction.ExecuteAsync(query, new { Cutoff = cutoff }), useTransaction: true);
        }

        public async Task<IList<AlertEntity>> GetAsync(AlertQueryFilter filter, int begin, int count)
        {
            (string where, var parameters) = BuildWhere(filter, includeDismissed: false);
            // Limit and Offset share the dictionary with the filter parameters, and begin is a
            // zero-based row offset.
            parameters["Limit"] = count;
            parameters["Offset"] = begin;

            // Id comes after CreatedAt in the ordering to break ties, so alerts created at the
            // same instant keep a stable order across pages; s.ReadAt returns the viewer's read
            // time with each row.
            string query = $@"
            SELECT {AlertColumns}, s.ReadAt
            FROM {AlertWithViewerState}
            WHERE {where}
            ORDER BY a.CreatedAt DESC, a.Id
            LIMIT @Limit OFFSET @Offset";

            return await _unitOfWork.ReadAsync(async transaction => (await transaction.QueryAsync<AlertEntity>(query, parameters)).ToList());
        }

        public async Task<int> CountAsync(AlertQueryFilter filter)
        {
            (string where, var parameters) = BuildWhere(filter, includeDismissed: false);

            // Uses the same join and conditions as GetAsync, so the total matches the rows that
            // can be paged through.
            string query = @$"
            SELECT COUNT(*)
            FROM {AlertWithViewerState}
            WHERE " + where;

            return await _unitOfWork.ReadAsync(async transaction => await transaction.ExecuteScalarAsync<int>(query, parameters));
        }

        public async Task<bool> MarkReadAsync(string alertId, AlertQueryFilter viewer)
        {
            // Because includeDismissed is false, a dismissed alert is reported as not found and
            // cannot be marked read.
            if (!await IsVisibleAsync(alertId, viewer, includeDismissed: false)) return false;
            await UpsertStateAsync([alertId], viewer.AccountId, read: true);
            return true;
        }

        /// <summary>
        /// The ids are read first and then upserted in a second unit-of-work call, and the returned
        /// count is the number of ids found.
        /// </summary>
        public async Task<int> MarkAllReadAsync(AlertQueryFilter filter)
        {
            (string where, var parameters) = BuildWhere(filter, includeDismissed: false, unreadOnly: true);
            // The unreadOnly argument forces the ReadAt IS NULL test even when filter.UnreadOnly
            // is false.
            string query = @$"
            SELECT a.Id
            FROM {AlertWithViewerState}
            WHERE " + where;

            var unreadIds = await _unitOfWork.ReadAsync(async transaction => (await transaction.QueryAsync<string>(query, parameters)).ToList());
            await UpsertStateAsync(unreadIds, filter.AccountId, read: true);
            return unreadIds.Count;
        }

        public async Task<bool> DismissAsync(string alertId, AlertQueryFilter viewer)
        {
            // Because includeDismissed is true, dismissing an already dismissed alert still
            // succeeds, and the upsert keeps the first DismissedAt.
            if (!await IsVisibleAsync(alertId, viewer, includeDismissed: true)) return false;
            // Passing read as false writes DismissedAt; a new row gets a NULL ReadAt, and an
            // existing ReadAt stays as it is.
            await UpsertStateAsync([alertId], viewer.AccountId, read: false);
            return true;
        }

        /// <summary>
        /// The filter is rebuilt from identity and linked workspaces only, dropping UnreadOnly,
        /// Severity and WorkspaceId, so an alert outside the current workspace view still counts as
        /// visible.
        /// </summary>
        private async Task<bool> IsVisibleAsync(string alertId, AlertQueryFilter viewer, bool includeDismissed)
        {
            (string where, var parameters) = BuildWhere(new AlertQueryFilter
            {
                ProjectId = viewer.ProjectId,
                AccountId = viewer.AccountId,
                LinkedWorkspaceIds = viewer.LinkedWorkspaceIds
            }, includeDismissed);

            parameters["AlertId"] = alertId;
            string query = @$"
            SELECT COUNT(*)
            FROM {AlertWithViewerState}
            WHERE a.Id = @AlertId AND " + where;

            return await _unitOfWork.ReadAsync(async transaction => await transaction.ExecuteScalarAsync<int>(query, parameters)) > 0;
        }

        private async Task UpsertStateAsync(IReadOnlyCollection<string> alertIds, string accountId, bool read)
        {
            // An empty list returns before any SQL runs, so MarkAllReadAsync issues no write when
            // nothing is unread.
            if (alertIds.Count == 0) return;

            // Only the chosen column is updated on conflict, and the other mark is left as stored.
            string column = read ? "ReadAt" : "DismissedAt";
            string readValue = read ? "@Now" : "NULL";
            string dismissedValue = read ? "NULL" : "@Now";

            // COALESCE keeps an existing timestamp, so the first read or dismissal time is
            // preserved while UpdatedAt still moves forward. Both forms rely on a unique key over
            // AlertId and AccountId.
            string query = _dbDriverOptions.DriverType == UnitOfWorkDriverType.PostgreSql
                ? @$"
                INSERT INTO AlertState (AlertId, AccountId, ReadAt, DismissedAt, UpdatedAt)
                VALUES (@AlertId, @AccountId, {readValue}, {dismissedValue}, @Now)
                ON CONFLICT (AlertId, AccountId)
                DO UPDATE SET {column} = COALESCE(AlertState.{column}, EXCLUDED.{column}), UpdatedAt = EXCLUDED.UpdatedAt"
                : @$"
                INSERT INTO AlertState (AlertId, AccountId, ReadAt, DismissedAt, UpdatedAt)
                VALUES (@AlertId, @AccountId, {readValue}, {dismissedValue}, @Now)
                ON DUPLICATE KEY UPDATE {column} = COALESCE({column}, VALUES({column})), UpdatedAt = VALUES(UpdatedAt)";

            // A single timestamp is shared by every row in the batch.
            var now = DateTime.UtcNow;
            var rows = alertIds.Select(id => new { AlertId = id, AccountId = accountId, Now = now }).ToList();
            // Passing a list makes Dapper run the statement once for each element, each with its
            // own AlertId.
            await _unitOfWork.WriteAsync(async transaction => await transaction.ExecuteAsync(query, rows), useTransaction: false);
        }

        /// <summary>
        /// Returns conditions that use the a and s aliases of AlertWithViewerState, together with
        /// their parameters; values are passed as parameters, while the audience names are inlined
        /// from the enum.
        /// </summary>
        private static (string Where, Dictionary<string, object?> Parameters) BuildWhere(AlertQueryFilter filter, bool includeDismissed, bool unreadOnly = false)
        {
            // Now is read once here, so expiry is judged against the moment the filter was built.
            var parameters = new Dictionary<string, object?>
            {
                ["ProjectId"] = filter.ProjectId,
                ["AccountId"] = filter.AccountId,
                ["Now"] = DateTime.UtcNow
            };

            // With no linked workspaces, 1 = 0 makes the workspace-audience branch false instead
            // of producing an empty IN list, which is invalid SQL.
            string workspaceList = "1 = 0";
            if (filter.LinkedWorkspaceIds.Count > 0)
            {
                var names = new List<string>();
                foreach (var workspaceId in filter.LinkedWorkspaceIds)
                {
                    // Each id gets its own numbered parameter; for two ids the clause becomes
                    // a.WorkspaceId IN (@Workspace0, @Workspace1).
                    string name = "Workspace" + names.Count;
                    parameters[name] = workspaceId;
                    names.Add("@" + name);
                }
                workspaceList = "a.WorkspaceId IN (" + string.Join(", ", names) + ")";
            }

            // Project alerts reach every viewer in the project, workspace alerts reach only linked
            // workspaces, and account alerts reach only the matching AccountId. ExpiresAt must be
            // strictly later than now, so an alert retracted at @Now disappears at once.
            var where = new StringBuilder(@$"a.ProjectId = @ProjectId AND a.ExpiresAt > @Now
                AND (a.Audience = '{ApiAlertAudience.Project}'
                     OR (a.Audience = '{ApiAlertAudience.Workspace}' AND {workspaceList})
                     OR (a.Audience = '{ApiAlertAudience.Account}' AND a.AccountId = @AccountId))");


            if (!includeDismissed) where.Append(" AND s.DismissedAt IS NULL");
            if (unreadOnly || filter.UnreadOnly) where.Append(" AND s.ReadAt IS NULL");
            // The workspace view keeps alerts that have no workspace plus those of the chosen
            // workspace; it can only narrow the audience check above, never widen it.
            if (filter.WorkspaceId != null)
            {
                where.Append(" AND (a.WorkspaceId IS NULL OR a.WorkspaceId = @WorkspaceFilter)");
                parameters["WorkspaceFilter"] = filter.WorkspaceId;
            }
            // Severity is compared as the enum name that the service stores.
            if (filter.Severity != null)
            {
                where.Append(" AND a.Severity = @Severity");
                parameters["Severity"] = filter.Severity;
            }

            return (where.ToString(), parameters);
        }
    }
}
