#!/bin/bash
# Creates the stand-in database "essrcb" (PostgreSQL, for the Oracle instance) and its role "edl", from
# stubs/ess.sql (ESS, LM, the directories, the Oracle built-ins) and db/edl.sql (EDL's own objects).
# An existing "essrcb" is dropped. Run as root or as a PostgreSQL superuser.
set -e
cd "$(dirname "$0")/.."
if [ "$(id -u)" = 0 ]; then SU="runuser -u postgres --"; else SU=""; fi
$SU psql -q -o /dev/null -v ON_ERROR_STOP=1 -d postgres <<'SQL'
SET client_min_messages = warning;
SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = 'essrcb';
DROP DATABASE IF EXISTS essrcb;
DO $$ BEGIN CREATE ROLE edl LOGIN PASSWORD 'edl'; EXCEPTION WHEN duplicate_object THEN NULL; END $$;
CREATE DATABASE essrcb OWNER edl;
SQL
for f in stubs/ess.sql db/edl.sql; do
    PGPASSWORD=edl psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U edl -d essrcb -f "$f"
done
