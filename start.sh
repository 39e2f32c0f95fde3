#!/usr/bin/env bash
# Builds ClockIn, starts the HR web-service stand-in on 127.0.0.1:$CAP_PORT (default 8080) unless
# one answers there, runs the app on the phone stand-in in this terminal, and stops the server it
# started when the app quits.
set -euo pipefail
cd "$(dirname "$0")"
port=${CAP_PORT:-8080}
dotnet build ClockIn.Droid/ClockInDroid.csproj -nologo -v q
dotnet build stubs/CAPInteropService/CAPInteropService.csproj -nologo -v q
answers() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! answers; then
  mono stubs/CAPInteropService/bin/Debug/net48/CAPInteropService.exe --port "$port" >"${TMPDIR:-/tmp}/CAPInteropService.$port.log" 2>&1 &
  server=$!
  trap 'kill $server 2>/dev/null' EXIT
  for _ in $(seq 50); do answers && break; sleep 0.2; done
fi
mono stubs/Android/bin/Debug/net48/Android.exe ClockIn.Droid/bin/Debug/net48/ClockInDroid.dll
