#!/usr/bin/env bash
# Installs (when missing) and starts the MariaDB and PostgreSQL servers that the example host and
# the tests use, on 127.0.0.1, and creates their database "alerts" and user "alerts" (password
# "alerts"). Run as root; running it again is harmless.
set -euo pipefail

missing=()
command -v mariadbd >/dev/null || missing+=(mariadb-server)
command -v pg_ctlcluster >/dev/null && [ -n "$(ls /usr/lib/postgresql 2>/dev/null)" ] || missing+=(postgresql)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi

# MariaDB: Debian's default configuration listens on 127.0.0.1 only.
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  service mariadb start
fi
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS alerts;
CREATE USER IF NOT EXISTS 'alerts'@'%' IDENTIFIED BY 'alerts';
GRANT ALL PRIVILEGES ON alerts.* TO 'alerts'@'%';
SQL

# PostgreSQL: Debian's cluster listens on localhost only.
read -r version cluster < <(pg_lsclusters -h | awk '{ print $1, $2; exit }')
if [ -z "${version:-}" ]; then
  version=$(ls /usr/lib/postgresql | sort -n | tail -n 1); cluster=main
  pg_createcluster "$version" "$cluster"
fi
pg_ctlcluster "$version" "$cluster" status >/dev/null || pg_ctlcluster "$version" "$cluster" start
psql_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q -tA "$@"; }
if [ -z "$(psql_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'alerts'")" ]; then
  psql_postgres -c "CREATE ROLE alerts LOGIN PASSWORD 'alerts'"
fi
if [ -z "$(psql_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'alerts'")" ]; then
  psql_postgres -c "CREATE DATABASE alerts OWNER alerts"
fi
echo "MariaDB and PostgreSQL are running on 127.0.0.1 with database and user 'alerts'"
