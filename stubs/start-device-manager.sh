#!/usr/bin/env bash
# Starts the device manager service (008) under mono-service against the back-end stand-in
# (stubs/backend), with its settings seeded to log in there. As root (Mono keeps the service's
# common application data under /usr/share).
#   stubs/start-device-manager.sh [STATE]      STATE: the stand-in's state (stubs/backend/state.json)
# Environment: PORT (8090), RUN (/tmp/jallabex-dm), PASSWORD (seeded password; the state's by default).
# The service runs in the foreground (Ctrl-C stops it, then the stand-in; stop the service before
# the stand-in when they run apart). Logs: the service on the
# console and in /usr/share/JallaBex/JallaBex.Device.Manager/1.0.0.0/, the stand-in's requests in
# $RUN/backend.log, DTR/RTS changes of serial ports in $RUN/serial.log.
set -euo pipefail
cd "$(dirname "$0")/.."
STATE=$(realpath "${1:-stubs/backend/state.json}")
RUN=${RUN:-/tmp/jallabex-dm}
PORT=${PORT:-8090}
mkdir -p "$RUN/lib"

dotnet build 008_JallaBex/JallaBex.Device.Manager.csproj -v q -nologo -clp:NoSummary
dotnet build stubs/backend/JallaBex.Backend.StandIn.csproj -v q -nologo -clp:NoSummary

# Win32 stand-in for the service start path, and the modem-line shim for serial ports on ptys.
gcc -shared -fPIC -o "$RUN/lib/libadvapi32.so" stubs/advapi32/advapi32.c
gcc -shared -fPIC -o "$RUN/lib/libserialshim.so" stubs/serial-shim/serialshim.c -ldl

# Settings (User.config as ConfigurationHandler writes it): the stand-in's domain, label and
# password, the password protected for this user as the service protects it.
LABEL=$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["label"])' "$STATE")
PASSWORD=${PASSWORD:-$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["password"])' "$STATE")}
PROTECTED=$(csharp -r:System.Security.dll -e "print(Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(\"$PASSWORD\"), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)));")
SETTINGS=/usr/share/JallaBex/JallaBex.Device.Manager/1.0.0.0
mkdir -p "$SETTINGS"
cat > "$SETTINGS/User.config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <configSections>
    <section name="Settings" type="JallaBex.Device.Manager.ConfigurationHandler, JallaBex.Device.Manager" allowExeDefinition="MachineToLocalUser" requirePermission="false" />
  </configSections>
  <Settings Id="-1" Label="$LABEL" Password="$PROTECTED" Domain="http://127.0.0.1:$PORT/" />
</configuration>
XML

mono stubs/backend/bin/Debug/net48/JallaBex.Backend.StandIn.exe --port "$PORT" --state "$STATE" > "$RUN/backend.log" 2>&1 &
BACKEND=$!
trap 'kill $BACKEND 2>/dev/null' EXIT
echo "Back-end stand-in on http://127.0.0.1:$PORT/ (requests in $RUN/backend.log)"

# Stale pipe sockets of an earlier run would stall the service's pipe hosts.
rm -f "$RUN/service.lock" /tmp/CoreFxPipe_JallaBex*
LD_LIBRARY_PATH="$RUN/lib" LD_PRELOAD="$RUN/lib/libserialshim.so" SERIAL_SHIM_LOG="$RUN/serial.log" \
  mono-service --no-daemon -l:"$RUN/service.lock" -d:"$PWD/008_JallaBex/bin/Debug/net48" JallaBex.Device.Manager.exe
