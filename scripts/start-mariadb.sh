#!/usr/bin/env bash
# Starts a private MariaDB server on 127.0.0.1 with its data in a new temporary folder.
# Prints shell assignments for ALBELOR_DB_DIR (give it to stop-mariadb.sh) and ALBELOR_TEST_DSN.
# Installs Debian's mariadb-server first if it is missing (run as root).
set -euo pipefail

if ! command -v mariadbd >/dev/null; then
    { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server; } >&2
fi

dir=$(mktemp -d "${TMPDIR:-/tmp}/albelor-mariadb.XXXXXX")
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mariadb-install-db --no-defaults --user=root --datadir="$dir/data" >"$dir/install.log" 2>&1
mariadbd --no-defaults --user=root --datadir="$dir/data" --socket="$dir/sock" --pid-file="$dir/pid" \
    --bind-address=127.0.0.1 --port="$port" --skip-name-resolve --log-error="$dir/error.log" \
    >"$dir/server.log" 2>&1 &

for _ in $(seq 1 60); do
    if mariadb --no-defaults -S "$dir/sock" -u root -e "select 1" >/dev/null 2>&1; then
        break
    fi
    sleep 0.5
done
mariadb --no-defaults -S "$dir/sock" -u root -e \
    "create user 'albelor'@'127.0.0.1' identified by 'albelor'; grant all on *.* to 'albelor'@'127.0.0.1';"

echo "ALBELOR_DB_DIR=$dir"
echo "ALBELOR_TEST_DSN='Server=127.0.0.1;Port=$port;User ID=albelor;Password=albelor'"
