#!/usr/bin/env bash
# Builds the client and starts it against the stand-ins in stubs/ (see README.md).
set -e
cd "$(dirname "$0")"
dotnet build src/GalreLix.Vpn.Windows.csproj -nologo -v q
export PATH="$PWD/stubs:$PATH" STUBS_LOG="${STUBS_LOG:-$PWD/stubs.log}"
exec 3< <(exec python3 stubs/portal.py)
portal=$!
trap 'kill $portal' EXIT
read -r port <&3
export GALRELIX_WEBSITE_URL="http://127.0.0.1:$port" GALRELIX_VPN_URL="http://127.0.0.1:$port"
mono src/bin/Debug/net48/GalreLix.Vpn.Windows.exe
