#!/usr/bin/env bash
# Starts a private MariaDB server, runs the example application against a database on it,
# and stops the server. Installs mariadb-server first if it is missing (run as root).
set -euo pipefail
cd "$(dirname "$0")/.."

eval "$(bash scripts/start-mariadb.sh)"
trap 'bash scripts/stop-mariadb.sh "$ALBELOR_DB_DIR"' EXIT

dotnet run --project example -f net10.0 -- "$ALBELOR_TEST_DSN;Database=albelor_example"
