#!/usr/bin/env bash
# Starts GalnoDex.Talrotro with its stand-ins: the runtime stand-in, the Terminal stand-in (local service on
# 39393, remote on REMOTE_PORT), then the program with its five arguments, pointed at the remote stand-in.
# Settings: RUNTIME_PORT (9696), API_KEY (demo-key), REMOTE_PORT (39400), CHANNEL (talrotro), OWNER (talrotro-app).
set -euo pipefail
cd "$(dirname "$0")"
RUNTIME_PORT=${RUNTIME_PORT:-9696} API_KEY=${API_KEY:-demo-key} REMOTE_PORT=${REMOTE_PORT:-39400}
CHANNEL=${CHANNEL:-talrotro} OWNER=${OWNER:-talrotro-app}
dotnet build GalnoDex.sln -v q -nologo
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/GalnoDex.Runtime/bin/Debug/net10.0/GalnoDex.Runtime.dll "$RUNTIME_PORT" &
dotnet stubs/Talrotro.Terminal/bin/Debug/net10.0/Talrotro.Terminal.dll "$API_KEY" "$REMOTE_PORT" &
sleep 3
TerminalConnect__RemoteEndPoint="http://127.0.0.1:$REMOTE_PORT/tconnect/user" \
  dotnet GalnoDex.Talrotro/bin/Debug/net10.0/GalnoDex.Talrotro.dll "$OWNER" demo-license "$RUNTIME_PORT" demo-realm "$CHANNEL"
