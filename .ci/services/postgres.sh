#!/usr/bin/env bash
# PostgreSQL for the shared database layer's tests (and the SQL connector's): Debian's server, its
# default cluster started without systemd on 127.0.0.1:5432, a login role "brarolio" (password
# "brarolio", CREATEDB) and a database "brarolio". Idempotent; run as root.
set -euo pipefail

if ! command -v pg_ctlcluster >/dev/null || [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
if [ ! -d "/etc/postgresql/$version/main" ]; then
    pg_createcluster "$version" main
fi

conf="/etc/postgresql/$version/main/postgresql.conf"
sed -i -E "s/^#?listen_addresses\s*=.*/listen_addresses = '127.0.0.1'/; s/^#?port\s*=.*/port = 5432/" "$conf"

if ! pg_lsclusters --no-header | awk -v v="$version" '$1 == v && $2 == "main"' | grep -q online; then
    pg_ctlcluster "$version" main start
fi

for _ in $(seq 1 30); do
    pg_isready -h 127.0.0.1 -p 5432 -q && break
    sleep 1
done
pg_isready -h 127.0.0.1 -p 5432

psql_admin() { su postgres -c "psql -p 5432 -v ON_ERROR_STOP=1 -qAt $*"; }

if [ "$(psql_admin "-c \"SELECT 1 FROM pg_roles WHERE rolname = 'brarolio'\"")" != "1" ]; then
    psql_admin "-c \"CREATE ROLE brarolio LOGIN CREATEDB PASSWORD 'brarolio'\""
fi
psql_admin "-c \"ALTER ROLE brarolio LOGIN CREATEDB PASSWORD 'brarolio'\""
# EnsureDeleted (the example, the tests' fixture) drops with FORCE, which ends the database's other
# sessions, autovacuum's and other roles' among them: only a member of pg_signal_backend may.
psql_admin "-c \"GRANT pg_signal_backend TO brarolio\""

if [ "$(psql_admin "-c \"SELECT 1 FROM pg_database WHERE datname = 'brarolio'\"")" != "1" ]; then
    psql_admin "-c \"CREATE DATABASE brarolio OWNER brarolio\""
fi

echo "PostgreSQL $version is up on 127.0.0.1:5432 (role brarolio, database brarolio)"
