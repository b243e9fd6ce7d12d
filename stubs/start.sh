#!/usr/bin/env bash
# Builds and starts the stand-in servers (stubs/CentralServer, and stubs/Ecza1 when that folder is
# there) and stubs/WebViewHost, each on the loopback port its appsettings.json sets; Ctrl+C stops
# them all. The UI is then at http://127.0.0.1:5080/.
set -euo pipefail
cd "$(dirname "$0")"

projects=(CentralServer)
[ -d Ecza1 ] && projects+=(Ecza1)
projects+=(WebViewHost)

for p in "${projects[@]}"; do
  dotnet build "$p/$p.csproj" -nologo -v quiet
done

pids=()
stop() {
  trap - INT TERM EXIT
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  wait
}
trap stop INT TERM EXIT

for p in "${projects[@]}"; do
  (cd "$p" && exec dotnet "bin/Debug/net10.0/$p.dll") &
  pids+=($!)
  echo "$p: $(grep -o '"Urls": *"[^"]*"' "$p/appsettings.json" | cut -d'"' -f4)"
done

wait
