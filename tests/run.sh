#!/usr/bin/env bash
# The test command: starts Debian's PostgreSQL 15 (installing it where it is missing), creates the
# role the tests use, then builds and runs every test. Run it as root from anywhere in the checkout.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql-15
fi
pg_lsclusters -h | grep -q '^15 *main' || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname = 'photoq'\"" | grep -q 1 \
  || su postgres -c "psql -qc \"CREATE ROLE photoq LOGIN CREATEDB PASSWORD 'photoq'\""
dotnet test PhotoQ.slnx
