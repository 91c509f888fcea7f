#!/usr/bin/env bash
# Starts the program: the storage service stand-in, then the worker in the foreground (Ctrl+C stops
# both). The data folder is BACKEND_STORAGE_DATA (default <temp>/backend-storage).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete python3-aiosmtpd >/dev/null
fi
dotnet build BackEnd.sln -v quiet -nologo
mono stubs/StorageService/bin/Debug/net48/StorageService.exe &
service=$!
trap 'kill $service 2>/dev/null' EXIT
sleep 2
kill -0 $service  # the service must be listening (its ports free)
mono 016_WelteLioWorker/bin/Debug/net48/WelteLio.Worker.exe
