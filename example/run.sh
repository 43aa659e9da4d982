#!/usr/bin/env bash
# The start command: run.sh status | check FEATURE | activate KEY | deactivate
# Builds the example and the licence server stand-in, starts the server on the address in
# selrirel.json with a throwaway certificate, runs the example against it, and stops the server.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
server="$here/../stubs/licence-server"
url=$(sed -n 's/.*"api_url" *: *"\([^"]*\)".*/\1/p' "$here/selrirel.json")

for project in "$here/Example.csproj" "$server/LicenceServer.csproj"; do
    log=$(dotnet build "$project" -nologo 2>&1) || { echo "$log" >&2; exit 1; }
done

tmp=$(mktemp -d)
pid=""
trap '[ -n "$pid" ] && kill "$pid" 2>/dev/null && wait "$pid" 2>/dev/null; rm -rf "$tmp"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 \
    -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
dotnet "$server/bin/Debug/net10.0/LicenceServer.dll" --urls "$url" \
    --Kestrel:Certificates:Default:Path="$tmp/cert.pem" --Kestrel:Certificates:Default:KeyPath="$tmp/key.pem" \
    >"$tmp/server.log" 2>&1 &
pid=$!
until curl -s -o /dev/null --cacert "$tmp/cert.pem" -X POST "$url/v1/activate"; do
    kill -0 "$pid" 2>/dev/null || { cat "$tmp/server.log" >&2; exit 1; }
    sleep 0.2
done

SSL_CERT_FILE="$tmp/cert.pem" dotnet "$here/bin/Debug/net10.0/Example.dll" "$@"
