#!/usr/bin/env bash
# Starts the service here with its stand-ins: the SQLite database from stubs/ixvilin/ixvilin.sql
# (created when missing), the ixvilin files in stubs/ixvilin, the INI API from stubs/kernel32, and
# stubs/GraphStandIn for Office 365 and the update server. Ctrl+C stops the service and the
# stand-in. Settings can be added as arguments, e.g. --Serilog:MinimumLevel:Default=Debug.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${GRAPH_STANDIN_PORT:-5080}
cd "$root"
dotnet build norlaLio.sln -nologo -v q
ixvilin="$root/stubs/ixvilin"
if [ ! -f "$ixvilin/ixvilin.db" ]; then
  python3 -c 'import sqlite3, sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2], encoding="utf-8").read())' \
    "$ixvilin/ixvilin.db" "$ixvilin/ixvilin.sql"
fi
dotnet stubs/GraphStandIn/bin/Debug/net10.0/GraphStandIn.dll --urls "http://127.0.0.1:$port" &
standin=$!
trap 'kill $standin' EXIT
bin="$root/001_norlaLio/bin/Debug/net10.0"
# Stand-in for the Windows program file whose version the self-update job reads.
cp "$bin/norlaLio.dll" "$bin/norlaLio.exe"
cd "$bin"
dotnet norlaLio.dll --IxviLin:Path="$ixvilin" --IxviLin:SqliteStandIn=true \
  --AzureIdentity:GraphBaseUrl="http://127.0.0.1:$port/v1.0" --AzureIdentity:TenantId=standin \
  --AzureIdentity:ClientId=standin --AzureIdentity:ClientSecret=standin \
  --Updater:OnlineUpdateUrl="http://127.0.0.1:$port/" "$@"
