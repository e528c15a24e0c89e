#!/usr/bin/env bash
# Starts the stand-ins for LorneRa's outside servers and programs (see stubs/LorneRa.Stubs and
# stubs/cloudflared): builds both, runs LorneRa.Stubs in the background on 127.0.0.1, waits until
# it answers, and prints the settings for the app, so a caller can run:
#   eval "$(stubs/start-stubs.sh [port])"      # port: default $LORNERA_STUB_PORT or 5199, 0 = any free
# Extra options for LorneRa.Stubs (--token, --zone, ...) can follow the port. Stop it with
# kill "$LORNERA_STUBS_PID". Its request log goes to ${TMPDIR:-/tmp}/lornera-stubs-<port>.<random>.log.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
port="${1:-${LORNERA_STUB_PORT:-5199}}"
shift || true
for project in cloudflared/cloudflared.csproj LorneRa.Stubs/LorneRa.Stubs.csproj; do
  out="$(dotnet build "$here/$project" -c Release -nologo -v q 2>&1)" || { echo "$out" >&2; exit 1; }
done
log="$(mktemp "${TMPDIR:-/tmp}/lornera-stubs-$port.XXXXXX.log")"
dotnet "$here/LorneRa.Stubs/bin/Release/net10.0/LorneRa.Stubs.dll" --port "$port" \
  --cloudflared-dll "$here/cloudflared/bin/Release/net10.0/cloudflared.dll" "$@" >"$log" 2>&1 &
pid=$!
for _ in $(seq 1 150); do
  grep -q "listening on" "$log" && break
  kill -0 "$pid" 2>/dev/null || { echo "LorneRa.Stubs did not start:" >&2; cat "$log" >&2; exit 1; }
  sleep 0.2
done
url="$(grep -o 'listening on http://[0-9.:]*' "$log" | cut -d' ' -f3)"
curl -sf "$url/cdn-cgi/trace" >/dev/null || { echo "LorneRa.Stubs does not answer on $url (see $log)" >&2; kill "$pid"; exit 1; }
cat <<ENV
export LORNERA_CLOUDFLARE_API_URL=$url/client/v4/
export LORNERA_CLOUDFLARED_RELEASES_URL=$url/repos/cloudflare/cloudflared/releases/latest
export LORNERA_DNS_OVER_HTTPS_URL=$url/dns-query
export LORNERA_CONNECTIVITY_URL=$url/cdn-cgi/trace
export LORNERA_STUB_URL=$url
export LORNERA_STUBS_PID=$pid
ENV
