#!/usr/bin/env bash
# Starts the example against the dongle stand-in: socat links two pseudo-terminals, the stand-in
# speaks the dongle's side on one end and the example drives it on the other.
# usage: stubs/run-example.sh [intervalMs] [cycles]
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v socat >/dev/null; then
    apt-get update -qq && apt-get install -y -qq socat >/dev/null
fi
dotnet build -v q -nologo -clp:ErrorsOnly example
dotnet build -v q -nologo -clp:ErrorsOnly stubs/DongleStandIn

dir=$(mktemp -d)
socat_pid=""
standin_pid=""
trap 'kill $standin_pid $socat_pid 2>/dev/null || true; rm -rf "$dir"' EXIT

socat pty,raw,echo=0,link="$dir/dongle" pty,raw,echo=0,link="$dir/host" &
socat_pid=$!
until [ -e "$dir/dongle" ] && [ -e "$dir/host" ]; do sleep 0.1; done

dotnet stubs/DongleStandIn/bin/Debug/net10.0/DongleStandIn.dll "$dir/dongle" stubs/DongleStandIn/cycle.jsonl 11:22:33:44:55:4D > "$dir/standin.log" &
standin_pid=$!
tail -f "$dir/standin.log" --pid=$standin_pid &
until grep -q "listening" "$dir/standin.log"; do
    kill -0 $standin_pid
    sleep 0.1
done

dotnet example/bin/Debug/net10.0/ZenleMex.Example.dll "$dir/host" "${1:-10000}" "${2:-1}"
