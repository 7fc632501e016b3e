#!/usr/bin/env bash
# Builds and starts LiveFlow with the stand-in runtime (stubs/files) and the
# stand-in licence server (stubs/licence-server). Needs the .NET 10 SDK, python3,
# and on Linux without a display, Xvfb (xvfb-run).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/LiveFlow.csproj -nologo -v q -clp:ErrorsOnly
out=src/bin/Debug/net10.0
mkdir -p "$out/LiveFlow/server"
rm -rf "$out/LiveFlow/files" && cp -R stubs/files "$out/LiveFlow/files"
port=${LIVEFLOW_LICENCE_PORT:-8765}
echo "http://127.0.0.1:$port/" > "$out/LiveFlow/server/liveflow_server.txt"
python3 stubs/licence-server/server.py "$port" & server=$!
trap 'kill $server 2>/dev/null || true' EXIT
if [ -z "${DISPLAY:-}" ] && [ "$(uname)" = Linux ]; then
  xvfb-run -a -s "-screen 0 1280x1024x24" dotnet "$out/LiveFlow.dll"
else
  dotnet "$out/LiveFlow.dll"
fi
