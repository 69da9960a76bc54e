#!/usr/bin/env bash
# Builds the service, the SQL Server stand-in and the tests, brings up PostgreSQL with src/Schema.sql and the
# stand-in, then starts the service (./run.sh) or runs the tests against it (./run.sh test), and stops what it
# started when it ends.
set -euo pipefail
cd "$(dirname "$0")"
PGDATA=${PGDATA:-/tmp/welvilor-pg}
PGPORT=${PGPORT:-55432}
export PGHOST=127.0.0.1 PGPORT PGUSER=postgres PGDATABASE=welvilor
pg=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
as_postgres() { runuser -u postgres -- "$@"; }
wait_for() { for _ in $(seq 120); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return; sleep 0.5; done
             echo "nothing listens at port $1" >&2; exit 1; }

dotnet build WelviLor.slnx -c Release -v quiet -nologo

started=()
stop() { for pid in "${started[@]}"; do kill "$pid" 2>/dev/null || true; done
         as_postgres "$pg/pg_ctl" -D "$PGDATA" -m fast stop >/dev/null 2>&1 || true; }
trap stop EXIT

# PostgreSQL: a cluster of its own on 127.0.0.1 that trusts local connections, and the database in it.
if [ ! -f "$PGDATA/PG_VERSION" ]; then
    install -d -o postgres "$PGDATA"
    as_postgres "$pg/initdb" -D "$PGDATA" -A trust -U postgres >/dev/null
fi
as_postgres "$pg/pg_ctl" -D "$PGDATA" -w -l "$PGDATA/server.log" -o "-h 127.0.0.1 -p $PGPORT -k /tmp" start >/dev/null
"$pg/createdb" welvilor 2>/dev/null || true
"$pg/psql" -q -v ON_ERROR_STOP=1 -f src/Schema.sql

# The SQL Server stand-in, at the port that src/App.config's connectionString names, then the service.
dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll 14330 \
    "Host=127.0.0.1;Port=$PGPORT;Username=postgres;Database=welvilor" & started+=($!)
wait_for 14330
mono src/bin/Release/net48/WelviLor.exe & started+=($!)
wait_for 8733

if [ "${1:-}" = test ]; then
    WELVILOR_LOG=$PWD/src/bin/Release/net48/WelviLor.log dotnet test tests/WelviLor.Tests --no-build -c Release
else
    wait
fi
