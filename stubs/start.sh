#!/usr/bin/env bash
# Builds the client and both stand-ins, puts the sing-box stand-in at bin/ beside the program,
# starts the VPN service stand-in on 127.0.0.2, points the client at it with server.url,
# prints the token it accepts and starts the client, handing on a link if one is given.
# The service stops when the client ends. Run as root (the tunnel needs it) with a display.
set -euo pipefail
cd "$(dirname "$0")/.."
out=src/bin/Debug/net48
dotnet build -v q -nologo src/PulseVPN.csproj
dotnet build -v q -nologo stubs/sing-box/sing-box.csproj -o "$out/bin"
dotnet build -v q -nologo stubs/service/VpnService.csproj -o stubs/service/out
address=127.0.0.2:${PORT:-8787}
token=${TOKEN:-pv1.$(od -An -N12 -tx1 /dev/urandom | tr -d ' \n')}
mono stubs/service/out/VpnService.exe "$address" "$token" &
service=$!
trap 'kill $service' EXIT
printf 'http://%s' "$address" > "$out/server.url"
echo "Token the service accepts: $token"
mono "$out/PulseVPN.exe" "$@"
