#!/usr/bin/env bash
# Starts the NIR stand-in in ~/IRIS with the given samples file, runs the example host under Mono, stops the stand-in.
# Usage: example/run.sh [samples.csv]   (default: example/samples.csv). The plugin's log goes to example.log.
set -euo pipefail
cd "$(dirname "$0")/.."
samples=$(realpath "${1:-example/samples.csv}")
dotnet build PolytecNir.sln -v q -nologo -clp:ErrorsOnly
mkdir -p ~/IRIS && cp "$samples" ~/IRIS/samples.csv
stubs/IRIS/bin/Debug/net10.0/IRIS > /dev/null &
iris=$!
trap 'kill $iris; wait $iris 2> /dev/null || true' EXIT
sleep 1
status=0
mono example/bin/Debug/net48/PolytecNir.Example.exe 2> example.log || status=$?
exit $status
