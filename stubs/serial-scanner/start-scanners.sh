#!/usr/bin/env bash
# Starts one stand-in scanner (scanner.py) per device of STATE (default: state.json beside this
# script): a socat pty pair whose device end is the device's "COM-Port" and whose peer end
# (<COM-Port>.peer) the stand-in talks on, in the protocol of the device's model. Labels go to
# the FIFO <COM-Port>.scan (echo ']C012345678' > /tmp/jallabex-scanners/ttyNewlandFR40.scan);
# each stand-in logs what it sends and receives to <COM-Port>.log. Stop: kill the printed ids.
set -euo pipefail
cd "$(dirname "$0")"
STATE=$(realpath "${1:-state.json}")
# model -> protocol, line ending, other options
declare -A SPEC=(
  [HoneywellMS7120]="line CR" [HoneywellMS9520]="line CRLF" [HoneywellMS9540]="line CRLF"
  [CodeBlueDP8210BGD]="line CR" [YokoEP8280]="line CR" [DoorsecureBarMi]="line CRLF"
  [HoneywellMS7580]="hhp CR" [HoneywellMS7680]="hhp CR" [HoneywellVoyager1250]="hhp CRLF"
  [NewlandFR40]="newland CR" [NewlandHR52]="newland CR" [HPEngageCEM60D]="newland CR" [HPEngageHSNNL03]="newland CR"
  [ZebraDS2208]="zebra CR --ssi" [ZebraSE4720]="zebra CRLF" [DatalogicMagellan1500]="magellan CR"
)
python3 -c 'import json,sys; [print(d["model"], d["configurations"]["COM-Port"]) for d in json.load(open(sys.argv[1]))["devices"] if d["model"] in sys.argv[2:] and d["connectionType"] == "COM"]' \
  "$STATE" "${!SPEC[@]}" |
while read -r MODEL PORT; do
  mkdir -p "$(dirname "$PORT")"
  read -r PROTOCOL END OPTIONS <<< "${SPEC[$MODEL]}"
  socat pty,raw,echo=0,link="$PORT" pty,raw,echo=0,link="$PORT.peer" &
  echo "socat $! $PORT"
  while [ ! -e "$PORT.peer" ]; do sleep 0.1; done
  python3 scanner.py --port "$PORT.peer" --protocol "$PROTOCOL" --end "$END" --scans "$PORT.scan" \
    --product "$MODEL" --serial "$(cksum <<< "$PORT" | cut -c1-6)" $OPTIONS > "$PORT.log" 2>&1 &
  echo "scanner $! $PORT"
done
