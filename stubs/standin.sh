#!/usr/bin/env bash
# Stand-in for the sites: starts stubs/BbsServer on a free loopback port with a fresh copy of
# stubs/data (or of the folder in STANDIN_DATA), runs COMMAND with http_proxy, https_proxy and
# SSL_CERT_FILE pointing at it (STANDIN_ROOT names the copy it serves), stops it and exits with
# the command's code. Build first: the stand-in runs from its build output.
# Usage: stubs/standin.sh COMMAND...
set -u
here=$(cd "$(dirname "$0")" && pwd)
data=$(cd "${STANDIN_DATA:-$here/data}" && pwd)
work=$(mktemp -d)
cp -r "$data" "$work/data"
dotnet "$here/BbsServer/bin/Debug/net10.0/BbsServer.dll" "$work/data" "$work" >"$work/server.log" 2>&1 &
server=$!
for _ in $(seq 150); do [ -s "$work/port" ] && break; sleep 0.2; done
if [ ! -s "$work/port" ]; then
  echo "standin: the stand-in did not start" >&2; cat "$work/server.log" >&2
  kill "$server" 2>/dev/null; rm -rf "$work"; exit 1
fi
proxy="http://127.0.0.1:$(cat "$work/port")"
http_proxy=$proxy https_proxy=$proxy SSL_CERT_FILE="$work/cert.pem" STANDIN_ROOT="$work/data" "$@"
rc=$?
kill "$server" 2>/dev/null; wait "$server" 2>/dev/null
rm -rf "$work"
exit $rc
