#!/usr/bin/env bash
# Starts the update service in the console under Mono (Ctrl-C stops it), after giving Mono's
# HTTP listener a self-signed certificate for the port of the "endpoint" setting.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
exe="$here/src/LLEAPSimulatorUpdateService/bin/Debug/net48/LLEAPSimulatorUpdateService.exe"
port=$(grep -o 'key="endpoint" value="[^"]*"' "$exe.config" | sed 's/.*:\([0-9]*\)"$/\1/')
if ! httpcfg -list 2>/dev/null | grep -q "Port: $port\b"; then
  dir=$(mktemp -d)
  makecert -r -n "CN=localhost" -sv "$dir/$port.pvk" "$dir/$port.cer" >/dev/null
  httpcfg -add -port "$port" -cert "$dir/$port.cer" -pvk "$dir/$port.pvk" >/dev/null
  rm -rf "$dir"
fi
exec mono "$exe" "$@"
