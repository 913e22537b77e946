#!/usr/bin/env bash
# Makes a fresh AlraNix database: drops it if it exists, creates the role and the database,
# then runs the schema, the functions and views, and the seed data.
# Settings: PGHOST (default localhost), DB_NAME (alranix), DB_USER (alranix), DB_PASSWORD (alranix).
set -euo pipefail
cd "$(dirname "$0")"
DB_NAME=${DB_NAME:-alranix}; DB_USER=${DB_USER:-alranix}; DB_PASSWORD=${DB_PASSWORD:-alranix}
export PGHOST=${PGHOST:-localhost}
admin() { if [ "$(id -u)" = 0 ]; then su postgres -c "PGHOST= psql -v ON_ERROR_STOP=1 -q $*"; else psql -v ON_ERROR_STOP=1 -q "$@"; fi; }
admin "-d postgres -c \"DO \\\$\\\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$DB_USER') THEN CREATE ROLE $DB_USER LOGIN PASSWORD '$DB_PASSWORD'; END IF; END\\\$\\\$;\""
admin "-d postgres -c \"DROP DATABASE IF EXISTS $DB_NAME WITH (FORCE);\""
admin "-d postgres -c \"CREATE DATABASE $DB_NAME OWNER $DB_USER;\""
for f in schema.sql functions.sql seed.sql; do
  [ -f "$f" ] && PGPASSWORD=$DB_PASSWORD psql -v ON_ERROR_STOP=1 -q -h "$PGHOST" -U "$DB_USER" -d "$DB_NAME" -f "$f"
done
echo "database $DB_NAME ready"
