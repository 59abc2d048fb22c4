#!/usr/bin/env bash
# Starts one stand-in reader (readers.py) per card reader of STATE (default: state.json beside this
# script): for a serial reader first a socat pty pair, whose device end is the device's "COM-Port"
# and whose peer end <COM-Port>.peer the stand-in talks on. Reads go to the FIFO
# $READERS/<name>.feed (echo 00BC614E > /tmp/jallabex-readers/ElatecStandard.feed), each stand-in
# logs what it sends and receives to $READERS/<name>.log. READERS defaults to /tmp/jallabex-readers.
# Stop: kill the printed ids.
set -euo pipefail
cd "$(dirname "$0")"
STATE=$(realpath "${1:-state.json}")
READERS=${READERS:-/tmp/jallabex-readers}
mkdir -p "$READERS"
python3 -c '
import json, sys
sys.path.insert(0, ".")
from readers import MODULES
for d in json.load(open(sys.argv[1]))["devices"]:
    if d["model"] in MODULES:
        print(d["databaseId"], d["name"], d.get("configurations", {}).get("COM-Port", "-") if d["connectionType"] in ("COM", "VCP") else "-")
' "$STATE" |
while read -r ID NAME PORT; do
  if [ "$PORT" != - ]; then
    mkdir -p "$(dirname "$PORT")"
    socat pty,raw,echo=0,link="$PORT" pty,raw,echo=0,link="$PORT.peer" &
    echo "socat $! $PORT"
    while [ ! -e "$PORT.peer" ]; do sleep 0.1; done
  fi
  python3 readers.py "$STATE" "$ID" --feed "$READERS/$NAME.feed" > "$READERS/$NAME.log" 2>&1 &
  echo "reader $! $NAME"
done
