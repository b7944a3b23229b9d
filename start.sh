#!/usr/bin/env bash
# Serves http://127.0.0.1:8080/PackageDispatcher.asmx: builds what needs building, then runs the
# SQL Server stand-in (stubs/SqlServer) on 127.0.0.1:14330, fastcgi-mono-server4 serving src/ on
# 127.0.0.1:9000 and nginx in front of it. Data, pids and logs go to run/. Ctrl-C stops all three.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
run="$root/run"
mkdir -p "$run"
dotnet build "$root/PDWS.slnx" --nologo -v quiet
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet "$root/stubs/SqlServer/bin/SqlServer.dll" 14330 "$run/data" "$root/src/Schema.sql" &
(cd "$run" && exec fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000) &
nginx -p "$run/" -c "$root/host/nginx.conf" -g "pid $run/nginx.pid;" &
wait
