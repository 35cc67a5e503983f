#!/usr/bin/env bash
# Builds the library and runs its tests on net48 (under Mono) and net10.0 against a private
# MariaDB server. Installs what is missing first (Debian packages; run as root).
set -euo pipefail
cd "$(dirname "$0")/.."

missing=""
command -v mono >/dev/null || missing="$missing mono-complete"
command -v mariadbd >/dev/null || missing="$missing mariadb-server"
if [ -n "$missing" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

eval "$(bash scripts/start-mariadb.sh)"
trap 'bash scripts/stop-mariadb.sh "$ALBELOR_DB_DIR"' EXIT
export ALBELOR_TEST_DSN

dotnet test tests/ALBELOR.Data.Tests
