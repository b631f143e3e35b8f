#!/usr/bin/env bash
# Starts CncMon VELRENIA against the stand-ins in this folder: builds, creates the queue folder,
# starts the monitoring-server stand-in (port 8765) and the Haas control stand-in (port 5051), and
# runs the client with mono, http_proxy pointed at the server stand-in. This folder is the working
# folder, so the FOCAS stand-in finds its state file here. The stand-ins stop when the client exits.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/../src/CncMonClient" -nologo -v q
cd "$here"
mkdir -p 'C:\gst2'
python3 monserver.py 8765 machines.json & server=$!
python3 haas.py 5051 haas-state.txt & haas=$!
trap 'kill $server $haas 2>/dev/null' EXIT
sleep 1
http_proxy=http://127.0.0.1:8765 mono "$here/../src/CncMonClient/bin/Debug/net48/CncMonClient.exe" "$@"
