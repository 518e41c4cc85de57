#!/usr/bin/env bash
# Starts or stops the servers the SDK talks to on this machine: PostgreSQL (a throwaway cluster
# with the database made from db/: schema.sql, procedures.sql, then each other file) and the SQL Server stand-in in front of it (stubs/SqlServer),
# on 127.0.0.1:${SQLSERVER_PORT:-14330}.
#   bash servers.sh start | stop
set -euo pipefail
cd "$(dirname "$0")"
run="${SERVERS_DIR:-/tmp/mailcarrier-servers}"
pgport="${PG_PORT:-55432}"
sqlport="${SQLSERVER_PORT:-14330}"
export PATH="/usr/lib/postgresql/15/bin:$PATH"
as_pg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

case "${1:-}" in
start)
	bash "$0" stop >/dev/null 2>&1 || true
	mkdir -p "$run"
	[ "$(id -u)" = 0 ] && chown postgres "$run"
	as_pg initdb -D "$run/pg" -U postgres -A trust -E UTF8 >/dev/null
	as_pg pg_ctl -D "$run/pg" -o "-p $pgport -k $run -c listen_addresses=127.0.0.1" -l "$run/pg.log" -w start >/dev/null
	psql="psql -q -h 127.0.0.1 -p $pgport -U postgres -v ON_ERROR_STOP=1"
	$psql -c "CREATE DATABASE mailcarrier" postgres
	for f in db/schema.sql db/procedures.sql $(ls db/*.sql | grep -v -e db/schema.sql -e db/procedures.sql); do
		$psql -f "$f" mailcarrier >/dev/null
	done
	dotnet build stubs/SqlServer -nologo -v q -o "$run/sqlserver" >"$run/build.log" || { cat "$run/build.log" >&2; exit 1; }
	nohup dotnet "$run/sqlserver/SqlServer.dll" "$sqlport" "Host=127.0.0.1;Port=$pgport;Username=postgres;Database=mailcarrier" >"$run/sqlserver.log" 2>&1 &
	echo $! >"$run/sqlserver.pid"
	for _ in $(seq 100); do
		grep -q listening "$run/sqlserver.log" && exit 0
		kill -0 "$(cat "$run/sqlserver.pid")" 2>/dev/null || break
		sleep 0.2
	done
	cat "$run/sqlserver.log" >&2
	exit 1
	;;
stop)
	[ -f "$run/sqlserver.pid" ] && kill "$(cat "$run/sqlserver.pid")" 2>/dev/null || true
	[ -d "$run/pg" ] && as_pg pg_ctl -D "$run/pg" -m fast -w stop >/dev/null 2>&1 || true
	rm -rf "$run"
	;;
*)
	echo "usage: $0 start|stop" >&2
	exit 2
	;;
esac
