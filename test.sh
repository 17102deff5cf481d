#!/usr/bin/env bash
# Chạy kiểm thử: dựng một PostgreSQL tạm trên 127.0.0.1:5433, nạp db/schema.sql vào CSDL his, chạy dotnet test rồi tắt máy chủ.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v initdb >/dev/null && ! ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
PGBIN=$(dirname "$(command -v initdb || ls /usr/lib/postgresql/*/bin/initdb | tail -n 1)")

DATA=$(mktemp -d)
RUN=()
if [ "$(id -u)" = 0 ]; then
    chown postgres "$DATA"
    RUN=(runuser -u postgres --)
fi
stop() { "${RUN[@]}" "$PGBIN/pg_ctl" -D "$DATA/db" -m fast stop >/dev/null || true; rm -rf "$DATA"; }
trap stop EXIT

"${RUN[@]}" "$PGBIN/initdb" -D "$DATA/db" -E UTF8 --locale=C.UTF-8 -U postgres -A trust >/dev/null
"${RUN[@]}" "$PGBIN/pg_ctl" -D "$DATA/db" -l "$DATA/log" -w \
    -o "-c listen_addresses=127.0.0.1 -p 5433 -k $DATA" start >/dev/null
psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 5433 -U postgres -c "CREATE DATABASE his"
psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p 5433 -U postgres -d his -f db/schema.sql

export OTH_PGSQL="Host=127.0.0.1;Port=5433;Username=postgres;Database=his"
dotnet test tests/DLLFees.Tests
