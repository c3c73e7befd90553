#!/usr/bin/env bash
# The second CCX node's database for the Cisco CCX connector's tests and README example: a CCX
# cluster has one Informix server per node, and the connector reads the master node's. Node 1's
# stand-in is the shared PostgreSQL (127.0.0.1:5432, postgres.sh); node 2's is this small
# PostgreSQL instance of its own on 127.0.0.2:5432 (its own data folder and socket folder), with
# the same login "brarolio" (password "brarolio", CREATEDB). Both are reached through the ODBC
# stand-in driver (odbc.sh). Idempotent; run as root.
set -euo pipefail

if [ -z "$(ls /usr/lib/postgresql 2>/dev/null)" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi

version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
bin="/usr/lib/postgresql/$version/bin"
data=/var/lib/postgresql/ccx-node2
sockets=/var/run/postgresql/ccx-node2
# /var/run/postgresql as Debian makes it (the shared cluster's sockets go there too).
[ -d /var/run/postgresql ] || install -d -o postgres -g postgres -m 2775 /var/run/postgresql
install -d -o postgres -g postgres -m 2775 "$sockets"

if [ ! -f "$data/PG_VERSION" ]; then
    mkdir -p "$data"
    chown postgres:postgres "$data"
    su postgres -c "$bin/initdb -D $data -U postgres -E UTF8 --auth-local=peer --auth-host=scram-sha-256" >/dev/null
    echo "host all all 127.0.0.0/8 scram-sha-256" >> "$data/pg_hba.conf"
fi

if ! su postgres -c "$bin/pg_ctl -D $data status" >/dev/null 2>&1; then
    su postgres -c "$bin/pg_ctl -D $data -l $data/server.log -w -o \"-c listen_addresses=127.0.0.2 -c port=5432 -c unix_socket_directories=$sockets\" start" >/dev/null
fi

psql_admin() { su postgres -c "psql -h $sockets -p 5432 -v ON_ERROR_STOP=1 -qAt $*"; }

if [ "$(psql_admin "-c \"SELECT 1 FROM pg_roles WHERE rolname = 'brarolio'\"")" != "1" ]; then
    psql_admin "-c \"CREATE ROLE brarolio LOGIN CREATEDB PASSWORD 'brarolio'\""
fi
psql_admin "-c \"ALTER ROLE brarolio LOGIN CREATEDB PASSWORD 'brarolio'\""

echo "PostgreSQL $version (CCX node 2) is up on 127.0.0.2:5432 (role brarolio)"
