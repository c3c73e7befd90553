#!/usr/bin/env bash
# ODBC for the SQL connector's databaseType 4 (Informix, reached through ODBC): this machine has no
# Informix server, so Debian's PostgreSQL ODBC driver (odbc-postgresql, with unixodbc) is registered
# in /etc/odbcinst.ini under the driver name the connector writes, "IBM INFORMIX ODBC DRIVER
# (64-bit)", as its stand-in: the connector's ODBC path then runs against the local PostgreSQL
# (the connection string's Server is the host; its other Informix keywords are ignored by this
# driver). Needs no server at install time. Idempotent; run as root.
set -euo pipefail

if [ ! -e /usr/lib/"$(uname -m)"-linux-gnu/odbc/psqlodbcw.so ] || ! command -v odbcinst >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y unixodbc odbc-postgresql
fi

driver="IBM INFORMIX ODBC DRIVER (64-bit)"
if ! odbcinst -q -d -n "$driver" >/dev/null 2>&1; then
    template=$(mktemp)
    printf '[%s]\nDescription=Stand-in for the Informix ODBC driver: PostgreSQL ODBC driver (Unicode)\nDriver=psqlodbcw.so\nSetup=libodbcpsqlS.so\n' "$driver" > "$template"
    odbcinst -i -d -f "$template"
    rm -f "$template"
fi

echo "ODBC driver \"$driver\" is registered (PostgreSQL ODBC driver as the Informix stand-in)"
