#!/usr/bin/env bash
# Stops the server that start-mariadb.sh started in the folder given and removes the folder.
set -euo pipefail
dir=$1
if [ -f "$dir/pid" ]; then
    pid=$(cat "$dir/pid")
    kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
fi
rm -rf "$dir"
