#!/usr/bin/env bash
# Starts the updater service (005) under mono-service, with the download-server stand-in that the
# update engine (013) reaches under its DownloadServer name, download.jallabex.example, on this
# machine; then registers an application for updates (stubs/updater-client) and lets the engine
# poll for SECONDS (default 30). Sets up, as root: a hosts entry for the name, a self-signed
# certificate for it that Mono trusts (in this user's Mono store), port 443.
# The stand-in publishes version 1.1.0 of the application (installed: 1.0.0.0), signed with a key of
# its own, not the one the updater holds, so the updater refuses and deletes the download.
# Usage: stubs/download-server/start-updater.sh [SECONDS]      (RUN=<dir> to choose the run folder)
set -euo pipefail
cd "$(dirname "$0")/../.."
RUN=${RUN:-/tmp/jallabex-updater}
NAME=download.jallabex.example
APP=JallaBex.Device.Manager
rm -rf "$RUN"
mkdir -p "$RUN/www/devicemanager" "$RUN/app"

for project in 005_JallaBex/JallaBex.Updater.Service.csproj stubs/download-server/DownloadServer.csproj \
               stubs/updater-client/UpdaterClient.csproj; do
  dotnet build "$project" -v q -nologo -clp:NoSummary
done

# The name, on this machine.
grep -q "[[:space:]]$NAME\$" /etc/hosts || echo "127.0.0.1 $NAME" >> /etc/hosts

# HTTPS for the name: a self-signed certificate, trusted by Mono for this user (its file in the
# store is named after the certificate's subject hash, so a new run replaces the last one).
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=$NAME" \
  -addext "subjectAltName=DNS:$NAME" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$RUN/server.key" -out "$RUN/server.crt" 2>/dev/null
openssl pkcs12 -export -in "$RUN/server.crt" -inkey "$RUN/server.key" -out "$RUN/server.pfx" -passout pass: \
  -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
TRUST="$HOME/.config/.mono/new-certs/Trust"
mkdir -p "$TRUST"
cp "$RUN/server.crt" "$TRUST/$(openssl x509 -hash -noout -in "$RUN/server.crt").0"

# The installed application, and a newer package of it signed with the stand-in's own key.
echo "installed $APP 1.0.0.0" > "$RUN/app/$APP.exe"
PACKAGE="$APP-Binaries-1.1.0.zip"
mkdir -p "$RUN/package" && echo "$APP 1.1.0" > "$RUN/package/$APP.exe"
(cd "$RUN/package" && zip -q "$RUN/www/devicemanager/$PACKAGE" "$APP.exe")
openssl genrsa -out "$RUN/other.key" 1024 2>/dev/null
SIGNATURE=$(openssl dgst -sha256 -sign "$RUN/other.key" "$RUN/www/devicemanager/$PACKAGE" | base64 -w0)
cat > "$RUN/www/devicemanager/$APP.xml" <<XML
<Bundle xmlns="http://schemas.devicemanager.com/updater">
  <Name>$APP</Name>
  <Package>
    <Name>$APP</Name>
    <DownloadUrl>https://$NAME/devicemanager/$PACKAGE</DownloadUrl>
    <Signature>$SIGNATURE</Signature>
  </Package>
  <UpdateMode>Immediate</UpdateMode>
  <Version><Major>1</Major><Minor>1</Minor><Build>0</Build></Version>
</Bundle>
XML

pids=()
trap 'for pid in "${pids[@]}"; do kill -TERM "$pid" 2>/dev/null || true; done; wait 2>/dev/null || true' EXIT

mono stubs/download-server/bin/Debug/net48/DownloadServer.exe "$RUN/www" "$RUN/server.pfx" 443 > "$RUN/download-server.log" 2>&1 &
pids+=($!)

# The updater service, as the README starts it.
mono-service --no-daemon -l:"$RUN/updater.lock" -d:"$PWD/005_JallaBex/bin/Debug/net48" JallaBex.Updater.Service.exe \
  > "$RUN/updater-service.log" 2>&1 &
pids+=($!)
sleep 3

mono stubs/updater-client/bin/Debug/net48/UpdaterClient.exe "$APP" "$RUN/app/$APP.exe" 1.0.0.0 \
  "https://$NAME/devicemanager/$APP.xml?tenant=demo" "${1:-30}"
kill -TERM "${pids[@]}"; wait 2>/dev/null || true; pids=()

echo "--- download server:"; cat "$RUN/download-server.log"
echo "--- updater service:"; grep -v '^NamedPipeChannelListener' "$RUN/updater-service.log" || true
echo "--- $RUN/app/Updates:"; ls -la "$RUN/app/Updates"
