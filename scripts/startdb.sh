#!/bin/bash
# Starts PostgreSQL on 127.0.0.1:5432 (unless a server already answers there) and loads the
# schema src/ccrs.sql into the database ccrs (the server's) when it does not exist yet, and
# into a new ccrs_test (the tests'). Run as root; the cluster lives in $PGDATA (default
# /tmp/ccrs-pg).
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
export PATH=/usr/lib/postgresql/15/bin:$PATH
PGDATA=${PGDATA:-/tmp/ccrs-pg}
if ! pg_isready -q -h 127.0.0.1 -p 5432; then
	if [ ! -f "$PGDATA/PG_VERSION" ]; then
		mkdir -p "$PGDATA" && chown postgres "$PGDATA"
		runuser -u postgres -- initdb -D "$PGDATA" -A trust -U postgres > /dev/null
	fi
	runuser -u postgres -- pg_ctl -D "$PGDATA" -o "-c listen_addresses=127.0.0.1 -p 5432 -k $PGDATA" -l "$PGDATA/log" -w start
fi
dropdb -h 127.0.0.1 -U postgres --if-exists ccrs_test
for db in ccrs ccrs_test; do
	if [ -z "$(psql -h 127.0.0.1 -U postgres -tAc "select 1 from pg_database where datname = '$db'")" ]; then
		createdb -h 127.0.0.1 -U postgres "$db"
		psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U postgres -d "$db" -f "$top/src/ccrs.sql"
	fi
done
