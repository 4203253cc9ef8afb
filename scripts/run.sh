#!/bin/bash
# Starts the server beside what it needs, after `make build`: PostgreSQL with the schema
# (scripts/startdb.sh), the TLS certificate pair at the paths HTTPProcessor reads
# (scripts/certs.sh), and the call-center stand-in (stubs/CallCenter) in the background.
# Options are passed to the stand-in.
# Commands for the stand-in go to run/cc.in (echo shutdown > run/cc.in); its output is in
# run/callcenter.log and the server's log in run/CCRSAppServer.log. Ctrl-C (SIGINT) stops
# the server; the stand-in is stopped with it.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
"$top/scripts/startdb.sh"
"$top/scripts/certs.sh"
export LD_LIBRARY_PATH=$top/stubs/lib
mkdir -p "$top/run" && cd "$top/run"
[ -p cc.in ] || mkfifo cc.in
mono "$top/stubs/CallCenter/bin/Debug/CallCenter.exe" "$@" < cc.in > callcenter.log 2>&1 &
cc=$!
exec 3<> cc.in
trap 'kill $cc 2> /dev/null' EXIT
mono "$top/src/bin/Debug/CCRSAppSvr.exe"
