#!/usr/bin/env bash
# MariaDB for the SQL connector's tests and README example (databaseType 0): Debian's server,
# started without systemd on 127.0.0.1:3306, with a login "brarolio" (password "brarolio") that may
# create and use the databases named brarolio... (the tests and the example make their own tables
# and rows). Idempotent; run as root.
set -euo pipefail

if ! command -v mariadbd >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

printf '[mysqld]\nbind-address = 127.0.0.1\nport = 3306\n' > /etc/mysql/mariadb.conf.d/99-brarolio.cnf

if ! mariadb-admin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld
    chown mysql:mysql /run/mysqld
    (cd / && nohup mariadbd-safe &) >/dev/null 2>&1
fi

for _ in $(seq 1 60); do
    mariadb-admin ping >/dev/null 2>&1 && break
    sleep 1
done
mariadb-admin ping

mariadb -uroot <<'SQL'
CREATE USER IF NOT EXISTS 'brarolio'@'%' IDENTIFIED BY 'brarolio';
ALTER USER 'brarolio'@'%' IDENTIFIED BY 'brarolio';
GRANT ALL PRIVILEGES ON `brarolio%`.* TO 'brarolio'@'%';
CREATE DATABASE IF NOT EXISTS brarolio;
FLUSH PRIVILEGES;
SQL

echo "MariaDB is up on 127.0.0.1:3306 (login brarolio, databases brarolio%)"
