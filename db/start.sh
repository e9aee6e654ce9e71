#!/usr/bin/env bash
# Run as root: starts this machine's PostgreSQL 15 (cluster 15/main), builds and installs the
# pgvector stand-in from stubs/pgvector, creates the login role and database the tests use
# (POSTGRES_USER, POSTGRES_PASSWORD, POSTGRES_DB) and runs setup.sql in that database.
# Running it twice does no harm.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
: "${POSTGRES_DB:=quarano}" "${POSTGRES_USER:=quarano}" "${POSTGRES_PASSWORD:=quarano}"
pg_bin=/usr/lib/postgresql/15/bin

if [ ! -f "$("$pg_bin/pg_config" --includedir-server)/postgres.h" ]; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql-server-dev-15 make gcc
fi
make -s -C "$here/../stubs/pgvector" PG_CONFIG="$pg_bin/pg_config" with_llvm=no install
make -s -C "$here/../stubs/pgvector" PG_CONFIG="$pg_bin/pg_config" clean

pg_lsclusters -h | grep -q '^15 *main ' || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start

runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 \
    -v user="$POSTGRES_USER" -v password="$POSTGRES_PASSWORD" -v db="$POSTGRES_DB" <<'SQL'
-- CREATE EXTENSION needs a superuser.
SELECT format('CREATE ROLE %I LOGIN SUPERUSER', :'user')
    WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'user') \gexec
SELECT format('ALTER ROLE %I PASSWORD %L', :'user', :'password') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', :'db', :'user')
    WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = :'db') \gexec
SQL
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -d "$POSTGRES_DB" < "$here/setup.sql"
