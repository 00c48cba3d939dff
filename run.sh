#!/usr/bin/env bash
# Starts the Linux program here against the stand-ins in stubs/: the stand-in server (sign-in,
# billing and app data) on 127.0.0.1, and the browser stand-in signing in as PRIVABEX_STUB_USER
# (default alice@example.com). Needs the .NET 10 SDK and GTK 4 (Debian: libgtk-4-1).
#   ./run.sh                                   (on a desktop)
#   xvfb-run -a dbus-run-session -- ./run.sh   (headless)
# PRIVABEX_STUB_PORT picks the stand-in's port (default 5080). Arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")"
port="${PRIVABEX_STUB_PORT:-5080}"
export PRIVABEX_STUB_USER="${PRIVABEX_STUB_USER:-alice@example.com}"
export BROWSER="$PWD/stubs/browser/browser"
export PRIVABEX_IDENTITY_URL="http://127.0.0.1:$port/" PRIVABEX_SYNC_URL="http://127.0.0.1:$port"
# Without xdg-open the sign-in address goes straight to the browser stand-in.
if ! command -v xdg-open >/dev/null 2>&1; then
  bin="$(mktemp -d)"
  ln -s "$BROWSER" "$bin/xdg-open"
  export PATH="$bin:$PATH"
fi

dotnet build -v q -nologo "-clp:ErrorsOnly;NoSummary" stubs/Server/StubServer.csproj
dotnet build -v q -nologo "-clp:ErrorsOnly;NoSummary" Privabex.Linux/Privabex.Linux.csproj
dotnet stubs/Server/bin/Debug/net10.0/Privabex.StubServer.dll "$port" --Logging:LogLevel:Default=Warning &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.1
done
echo "stand-in server on http://127.0.0.1:$port (make an account paid: curl -X POST http://127.0.0.1:$port/test/grant -H 'content-type: application/json' -d '{\"email\":\"$PRIVABEX_STUB_USER\",\"app_slug\":\"privabex\"}')"
dotnet Privabex.Linux/bin/Debug/net10.0/Privabex.dll "$@"
