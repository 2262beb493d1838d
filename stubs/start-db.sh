#!/usr/bin/env bash
# Stand-in for the Oracle database: starts a private PostgreSQL 15 (Debian's server, run as user
# postgres) on 127.0.0.1:55432 and loads into a new database tifqueue the Oracle built-ins
# (Oracle.DataAccess/oracle_builtins.sql) and the schema (src/Database/TIFQueue.sql).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bin=/usr/lib/postgresql/15/bin
data=/tmp/tifqueue-pgdata
port=55432
if ! "$bin/pg_isready" -q -h 127.0.0.1 -p $port; then
    rm -rf $data
    install -d -o postgres $data
    su postgres -c "$bin/initdb -D $data -U postgres -A trust >/dev/null"
    su postgres -c "$bin/pg_ctl -D $data -w -l $data/log -o '-p $port -k /tmp -c listen_addresses=127.0.0.1' start >/dev/null"
fi
export PGOPTIONS="-c client_min_messages=warning"
psql="psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p $port -U postgres"
$psql -c 'DROP DATABASE IF EXISTS tifqueue' -c 'CREATE DATABASE tifqueue'
$psql -d tifqueue -f "$here/Oracle.DataAccess/oracle_builtins.sql" -f "$here/../src/Database/TIFQueue.sql"
echo "database stand-in ready: Host=127.0.0.1;Port=$port;Username=postgres;Database=tifqueue"
